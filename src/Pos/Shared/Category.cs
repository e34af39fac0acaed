using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Oblelor;
using Oblelor.Admin.Import;
using Oblelor.Models;
using Pos.Shared.Rpc;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A node of the category tree (General), or a brand, supplier, customer group, store group or
    /// department, told apart by Type. The tree starts at the root category (RootId). Kept as a
    /// protobuf blob in the Category table, with its type, parent, name and email in columns.
    /// </summary>
    [ProtoContract]
    public class Category : IStandardObject
    {
        /// <summary>
        /// Id of the root of the category tree.
        /// </summary>
        public const int RootId = 1;

        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Category;

        [ProtoMember(2)] public CategoryType Type { get; set; } = CategoryType.General;
        [ProtoMember(3)] public int IdParent { get; set; }
        [ProtoMember(4)] public string TitleFr { get; set; }
        [ProtoMember(5)] public string TitleEn { get; set; }
        [ProtoMember(6)] public bool Active { get; set; }

        /// <summary>
        /// Hidden from the web site even when active.
        /// </summary>
        [ProtoMember(7)] public bool HideOnline { get; set; }

        /// <summary>
        /// Reference of the category in the system it was imported from.
        /// </summary>
        [ProtoMember(8)] public string Ref { get; set; }

        [ProtoMember(9)] public int ImageId { get; set; }
        [ProtoMember(10)] public List<int> Images { get; set; }
        [ProtoMember(11)] public List<Video> Videos { get; set; }

        [ProtoMember(12)] public string KeywordsFr { get; set; }
        [ProtoMember(13)] public string KeywordsEn { get; set; }

        [ProtoMember(14)] public string NoteScreenFr { get; set; }
        [ProtoMember(15)] public string NoteScreenEn { get; set; }
        [ProtoMember(16)] public string NotePrintFr { get; set; }
        [ProtoMember(17)] public string NotePrintEn { get; set; }

        /// <summary>
        /// Attribute values every product of the category gets (attribute id, value ids).
        /// </summary>
        [ProtoMember(18)] public Dictionary<int, HashSet<ushort>> AttributeValueList { get; set; }

        // Rules applied to the products of the category.
        [ProtoMember(19)] public bool ExcludeDescription { get; set; }
        [ProtoMember(20)] public bool Leading { get; set; }
        [ProtoMember(21)] public bool NoFreeShipping { get; set; }
        [ProtoMember(22)] public bool NoPoints { get; set; }
        [ProtoMember(23)] public bool NoRebate { get; set; }

        /// <summary>
        /// Google product taxonomy id.
        /// </summary>
        [ProtoMember(24)] public int Taxonomy { get; set; }

        /// <summary>
        /// Products are not filed directly here (only a landing for its sub-categories or a
        /// page).
        /// </summary>
        [ProtoMember(25)] public bool WithoutProduct { get; set; }

        /// <summary>
        /// Only used as a secondary category, never as a product's main one.
        /// </summary>
        [ProtoMember(26)] public bool SecondaryCategoryOnly { get; set; }

        [ProtoMember(27)] public VisibilityByGroup VisibilityByGroup { get; set; }
        [ProtoMember(28)] public VisibilityByStore VisibilityByStore { get; set; }

        // Suppliers and customers (Type Supplier / Customer).
        [ProtoMember(29)] public string Email { get; set; }
        [ProtoMember(30)] public string Lang { get; set; }
        [ProtoMember(31)] public List<int> IdDistributors { get; set; }
        [ProtoMember(32)] public DateTime? DateOrderPlanned { get; set; }

        // Cache of CategoryExt.HasActiveProductsOrSubCategories, never saved.
        [JsonIgnore] public bool? _hasActiveProductsOrSubCategories { get; set; }
        [JsonIgnore] public long _hasActiveProductsOrSubCategoriesLastComputed { get; set; }

        /// <summary>
        /// Picture of a product chosen to stand for the category, never saved.
        /// </summary>
        [JsonIgnore] public string ImagePlaceHolder { get; set; }

        /// <summary>
        /// Moves each time a category is saved through Save.
        /// </summary>
        public static long LastUpdate { get; private set; }

        [JsonIgnore] public IDatabase Db => GlobalDb.DefaultNotNull;

        public string Title => GetTitle(Translation.Lang);

        public string GetTitle(string lang)
        {
            if (Translation.IsEnglish(lang ?? Translation.Lang))
                return string.IsNullOrWhiteSpace(TitleEn) ? TitleFr : TitleEn;
            return string.IsNullOrWhiteSpace(TitleFr) ? TitleEn : TitleFr;
        }

        /// <summary>
        /// The path from the first level under the root down to this category ("A > B > C").
        /// </summary>
        public string GetTitleFull(string lang = null)
        {
            var titles = CategoryParents.Where(c => !c.IsRoot()).Select(c => c.GetTitle(lang)).Reverse().ToList();
            titles.Add(GetTitle(lang));
            return string.Join(" > ", titles);
        }

        public bool IsTitleEqual(StringMultiCulture name)
        {
            if (name == null) return false;
            return string.Equals(TitleFr, name.Fr, StringComparison.CurrentCultureIgnoreCase) && TitleFr != null
                || string.Equals(TitleEn, name.En, StringComparison.CurrentCultureIgnoreCase) && TitleEn != null;
        }

        [JsonIgnore]
        public bool IsVisibleOnline => Active && !HideOnline;

        public bool IsRoot() => Id == RootId;

        /// <summary>
        /// The parents, from the direct parent up to the root. A new list on each call.
        /// </summary>
        [JsonIgnore]
        public List<Category> CategoryParents
        {
            get
            {
                var parents = new List<Category>();
                var seen = new HashSet<int> { Id };
                var idParent = IdParent;
                // Stops on a missing parent or a cycle.
                while (idParent != 0 && seen.Add(idParent))
                {
                    var parent = Db.Categories.Get(idParent);
                    if (parent == null) break;
                    parents.Add(parent);
                    idParent = parent.IdParent;
                }
                return parents;
            }
        }

        [JsonIgnore]
        public IEnumerable<int> IdCategoryParents => CategoryParents.Select(c => c.Id);

        public bool HasParent(int id) => IdCategoryParents.Contains(id);

        /// <summary>
        /// The direct sub-categories (or, recursive, every category below), by title.
        /// </summary>
        public IEnumerable<Category> GetChildren(bool recursive = false)
        {
            var all = Db.Categories.Find();
            var children = all.Where(c => c.IdParent == Id && c.Id != Id).OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (!recursive) return children;
            var result = new List<Category>();
            var seen = new HashSet<int> { Id };
            var toVisit = new Queue<Category>(children);
            while (toVisit.Count > 0)
            {
                var c = toVisit.Dequeue();
                if (!seen.Add(c.Id)) continue;
                result.Add(c);
                foreach (var sub in all.Where(s => s.IdParent == c.Id))
                    toVisit.Enqueue(sub);
            }
            return result;
        }

        [JsonIgnore]
        public IEnumerable<int> IdChildren => GetChildren(false).Select(c => c.Id);

        [JsonIgnore]
        public IEnumerable<KeyValuePair<int, HashSet<ushort>>> AttributeValues => AttributeValueList;

        /// <summary>
        /// The main image then the others.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<int> Pictures
        {
            get
            {
                if (ImageId != 0) yield return ImageId;
                if (Images == null) yield break;
                foreach (var id in Images)
                    if (id != ImageId) yield return id;
            }
        }

        /// <summary>
        /// The words that find the category's products: its titles and keywords, lower case.
        /// </summary>
        [JsonIgnore]
        public List<string> KeywordsComplete
        {
            get
            {
                var words = new List<string>();
                foreach (var text in new[] { TitleFr, TitleEn, KeywordsFr, KeywordsEn })
                {
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    foreach (var w in text.Split(new[] { ' ', ',', ';', '-', '/', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var word = w.ToLowerInvariant();
                        if (!words.Contains(word)) words.Add(word);
                    }
                }
                return words;
            }
        }

        [JsonIgnore] public Bilingual NoteScreen => new Bilingual(NoteScreenFr, NoteScreenEn);
        [JsonIgnore] public Bilingual NotePrint => new Bilingual(NotePrintFr, NotePrintEn);

        /// <summary>
        /// Key of the category by name under its parent, for the imports.
        /// </summary>
        public static string GetCacheKeyByName(string categoryName, int idCategoryParent, CategoryType type)
        {
            return (int)type + "|" + idCategoryParent + "|" + (categoryName ?? string.Empty).Trim().ToLowerInvariant();
        }

        [JsonIgnore]
        public string CacheKeyByName => GetCacheKeyByName(TitleFr ?? TitleEn, IdParent, Type);

        /// <summary>
        /// Inserts (id 0) or updates the category.
        /// </summary>
        public void Save()
        {
            Db.Categories.Upsert(this);
            LastUpdate++;
        }

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static Category Deserialize(byte[] data)
        {
            return Serializer.Deserialize<Category>(new MemoryStream(data));
        }

        public override string ToString() => Title;
    }

    /// <summary>
    /// Limits what is shown to the customers of some groups; no group means everyone.
    /// </summary>
    [ProtoContract]
    public class VisibilityByGroup
    {
        [ProtoMember(1)] public HashSet<int> IdGroups { get; set; }

        /// <summary>
        /// Visible when no group is set, or when the customer is in one of them.
        /// </summary>
        public bool CanView(HashSet<int> idGroups)
        {
            if (IdGroups == null || IdGroups.Count == 0) return true;
            return idGroups != null && IdGroups.Overlaps(idGroups);
        }
    }

    /// <summary>
    /// Limits what is shown to some stores; no store means every store.
    /// </summary>
    [ProtoContract]
    public class VisibilityByStore
    {
        [ProtoMember(1)] public HashSet<int> IdStores { get; set; }

        public bool CanView(int idStore)
        {
            return IdStores == null || IdStores.Count == 0 || IdStores.Contains(idStore);
        }
    }
}
