using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Oblelor.Admin.Import;
using Oblelor.Models;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// A product attribute (colour, size, ...) with its list of values. Kept as a protobuf blob in
    /// the attribute table. An attribute without values is a yes/no attribute: a product either has
    /// it (value 1) or not.
    /// </summary>
    [ProtoContract]
    public class Attribut : IStandardObject
    {
        private IDatabase _db;

        public Attribut()
        {
        }

        public Attribut(IDatabase defaultNotNull = null)
        {
            _db = defaultNotNull;
        }

        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Attribut;

        [JsonIgnore]
        public IDatabase Db => _db ?? GlobalDb.DefaultNotNull;

        [ProtoMember(2)] public string NameFr { get; set; }
        [ProtoMember(3)] public string NameEn { get; set; }

        [ProtoMember(4)] public List<AttributValue> Values { get; set; }

        /// <summary>
        /// Categories the attribute is limited to; null means every category.
        /// </summary>
        [ProtoMember(5)] public List<int> IdCategories { get; set; }

        [ProtoMember(6)] public bool AddToDescription { get; set; }
        [ProtoMember(7)] public bool CanAssignMultipleValues { get; set; }
        [ProtoMember(8)] public int DisplayOrder { get; set; }
        [ProtoMember(9)] public bool ExcludeGrouping { get; set; }
        [ProtoMember(10)] public bool ExportOnline { get; set; } = true;
        [ProtoMember(11)] public bool FilterLeftMenu { get; set; }
        [ProtoMember(12)] public bool FilterProductPage { get; set; }
        [ProtoMember(13)] public int IdAttributeBasedOn { get; set; }
        [ProtoMember(14)] public int ImportRef { get; set; }
        [ProtoMember(15)] public bool IncludeImageWithProduct { get; set; }
        [ProtoMember(16)] public string InternalNote { get; set; }
        [ProtoMember(17)] public bool IsImageAddedToProductExcluded { get; set; }
        [ProtoMember(18)] public bool IsMatrix { get; set; }
        [ProtoMember(19)] public bool SortingAutomatic { get; set; }
        [ProtoMember(20)] public bool VisibleOnline { get; set; } = true;

        /// <summary>
        /// Order of the attribute among the others (its display order).
        /// </summary>
        public int SortingOrder => DisplayOrder;

        /// <summary>
        /// An attribute without any value is set or not on a product.
        /// </summary>
        public bool IsYesOrNo => Values == null || Values.Count == 0;

        public string Name => GetName(Translation.Lang);

        public string GetName(string lang)
        {
            if (Translation.IsEnglish(lang))
                return string.IsNullOrWhiteSpace(NameEn) ? NameFr : NameEn;
            return string.IsNullOrWhiteSpace(NameFr) ? NameEn : NameFr;
        }

        public StringMultiCulture Names
        {
            get
            {
                var names = new StringMultiCulture();
                names.Add(NameFr, "fr");
                names.Add(NameEn, "en");
                return names;
            }
            set
            {
                NameFr = value?.Fr;
                NameEn = value?.En;
            }
        }

        /// <summary>
        /// Values in display order: by title when the sorting is automatic, otherwise in the order
        /// they were entered.
        /// </summary>
        [JsonIgnore]
        public List<AttributValue> ValuesSorted
        {
            get
            {
                if (Values == null) return new List<AttributValue>();
                if (SortingAutomatic)
                    return Values.OrderBy(v => v.Title, TitleComparer.Instance).ToList();
                return Values.ToList();
            }
        }

        public AttributValue GetValue(ushort id)
        {
            return Values?.FirstOrDefault(v => v.Id == id);
        }

        /// <summary>
        /// Adds a value with the next free id; the attribute is not saved.
        /// </summary>
        public AttributValue AddValue(StringMultiCulture name)
        {
            if (Values == null) Values = new List<AttributValue>();
            var value = new AttributValue { TitleFr = name?.Fr, TitleEn = name?.En };
            value.Id = NextValueId();
            Values.Add(value);
            return value;
        }

        ushort NextValueId()
        {
            return (ushort)((Values == null || Values.Count == 0 ? 0 : Values.Max(v => v.Id)) + 1);
        }

        /// <summary>
        /// Text of one value; a yes/no attribute gives its own name.
        /// </summary>
        public string GetValueStr(ushort idValue, string lang = null)
        {
            if (IsYesOrNo) return GetName(lang ?? Translation.Lang);
            return GetValue(idValue)?.GetTitle(lang);
        }

        /// <summary>
        /// Texts of the values, in display order, separated by commas. Null when none is known.
        /// </summary>
        public string GetValueStr(IEnumerable<ushort> idValues, string lang = null)
        {
            if (idValues == null) return null;
            if (IsYesOrNo) return idValues.Any() ? GetName(lang ?? Translation.Lang) : null;
            var ids = new HashSet<ushort>(idValues);
            var titles = ValuesSorted.Where(v => ids.Contains(v.Id)).Select(v => v.GetTitle(lang)).ToList();
            if (titles.Count == 0) return null;
            return string.Join(", ", titles);
        }

        /// <summary>
        /// True when the attribute is not limited to categories, when no category is given, or
        /// when the category is one of its categories, below one of them or above one of them.
        /// </summary>
        public bool CanBeAssignedToCategory(object category)
        {
            var cat = category as Category;
            if (IdCategories == null || IdCategories.Count == 0 || cat == null || cat.IsRoot())
                return true;
            if (IdCategories.Contains(cat.Id)) return true;
            if (cat.IdCategoryParents.Any(IdCategories.Contains)) return true;
            foreach (var id in IdCategories)
            {
                var assigned = Db.Categories.Get(id);
                if (assigned != null && assigned.HasParent(cat.Id)) return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the new values their ids, then writes the attribute.
        /// </summary>
        public void Save()
        {
            if (Values != null)
            {
                foreach (var value in Values.Where(v => v.Id == 0))
                    value.Id = NextValueId();
            }
            Db.Attributs.Upsert(this);
        }

        public void Delete()
        {
            Db.Attributs.Delete(Id);
        }

        public override string ToString() => Name;

        /// <summary>
        /// Numbers by value (8 before 10), before and apart from texts, which are alphabetical.
        /// </summary>
        sealed class TitleComparer : IComparer<string>
        {
            public static readonly TitleComparer Instance = new TitleComparer();

            public int Compare(string a, string b)
            {
                var isNumberA = decimal.TryParse(a, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var na);
                var isNumberB = decimal.TryParse(b, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var nb);
                if (isNumberA && isNumberB) return na.CompareTo(nb);
                if (isNumberA != isNumberB) return isNumberA ? -1 : 1;
                return StringComparer.CurrentCultureIgnoreCase.Compare(a, b);
            }
        }
    }

    /// <summary>
    /// One value of an attribute, numbered within its attribute.
    /// </summary>
    [ProtoContract]
    public class AttributValue
    {
        [ProtoMember(1)] public ushort Id { get; set; }
        [ProtoMember(2)] public string TitleFr { get; set; }
        [ProtoMember(3)] public string TitleEn { get; set; }
        [ProtoMember(4)] public int IdImage { get; set; }

        /// <summary>
        /// Values of the attribute this one's attribute is based on (IdAttributeBasedOn) that a
        /// product gets with this value.
        /// </summary>
        [ProtoMember(5)] public HashSet<ushort> ReferenceValues { get; set; }

        public string Title => GetTitle(Translation.Lang);

        public string GetTitle(string lang)
        {
            if (lang == null) lang = Translation.Lang;
            if (Translation.IsEnglish(lang))
                return string.IsNullOrWhiteSpace(TitleEn) ? TitleFr : TitleEn;
            return string.IsNullOrWhiteSpace(TitleFr) ? TitleEn : TitleFr;
        }

        public StringMultiCulture Titles
        {
            get
            {
                var titles = new StringMultiCulture();
                titles.Add(TitleFr, "fr");
                titles.Add(TitleEn, "en");
                return titles;
            }
        }

        public override string ToString() => Title;
    }
}
