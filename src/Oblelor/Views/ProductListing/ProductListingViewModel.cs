using Oblelor.Database.SqlServer;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Oblelor.Views.ProductListing
{
    /// <summary>
    /// One checkbox in the listing filter menu: how many listed products carry the value, whether
    /// it is selected, and the URL that toggles it.
    /// </summary>
    public class AttributeValueCount
    {
        public ushort Id { get; }
        public int Count { get; set; }
        public bool Checked { get; set; }
        public string Label { get; set; }
        public string Url { get; set; }

        public AttributeValueCount(ushort id, string label)
        {
            Id = id;
            Label = label;
        }

        public override string ToString()
        {
            return $"#{Id} {Label} ({Count}) Checked:{Checked} {Url}";
        }

        #region Equals

        /// <summary>
        /// Any other object, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AttributeValueCount avc)
            {
                return Equals(avc);
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// All five properties take part, so two entries for the same value with different counts
        /// or URLs differ.
        /// </summary>
        protected bool Equals(AttributeValueCount other)
        {
            return Id == other.Id &&
                   Count == other.Count &&
                   Checked == other.Checked &&
                   Label == other.Label &&
                   Url == other.Url;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ Count;
                hashCode = (hashCode * 397) ^ Checked.GetHashCode();
                hashCode = (hashCode * 397) ^ Label.GetHashCode();
                hashCode = (hashCode * 397) ^ (Url != null ? Url.GetHashCode() : 0);
                return hashCode;
            }
        }

        #endregion
    }

    /// <summary>
    /// Builds the left-menu attribute filters for a product listing. It counts how often each value
    /// occurs among the listed products, then renders attributes already filtering first, followed
    /// by the others.
    /// </summary>
    public class FilterByAttributeController
    {
        public readonly IDatabase Db;
        private readonly Pos.Shared.ProductListing _listing;
        private readonly Category _categoryFilter;
        private int _nbProductsTotal;
        private readonly Dictionary<int, int> _idAttributTotalCountUsage = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> _idCategoryVisibilityCaching = new Dictionary<int, bool>();
        private readonly Dictionary<int, Dictionary<ushort, int>> _countPerAttributValues = new Dictionary<int, Dictionary<ushort, int>>();

        public FilterByAttributeController(Pos.Shared.ProductListing listing)
        {
            Db = listing.Db;
            _listing = listing;
            _categoryFilter = Db.Categories.Get(listing.IdCategory);
        }

        /// <summary>
        /// Return the attribute filters to render.
        /// </summary>
        public List<Models.ProductListing.AttributFilters> Compute()
        {
            // Counting must run before rendering, which reads the counters. The counters are never
            // reset, so a second call adds to them.
            ComputeTotalUsageCount();
            return ComputeAttributsToRender();
        }

        private void ComputeTotalUsageCount()
        {
            foreach (var pro in _listing.Products)
            {
                _nbProductsTotal++;

                // Attributes hidden from the filter are not counted at all.
                foreach (var attribute in pro.AttribsValuesComplete())
                {
                    if (!IsAttributeVisibleForFilter(attribute.Key))
                    {
                        continue;
                    }

                    if (!_countPerAttributValues.TryGetValue(attribute.Key, out var perValueCounter))
                    {
                        perValueCounter = new Dictionary<ushort, int>();
                        _countPerAttributValues[attribute.Key] = perValueCounter;
                    }

                    foreach (var value in attribute.Value)
                    {
                        perValueCounter.AddToDictionary(value, 1);
                        // Usage counts every value occurrence. A product with two values of one
                        // attribute adds 2 to that attribute's total.
                        _idAttributTotalCountUsage.AddToDictionary(attribute.Key, 1);
                    }
                }
            }
        }

        private List<Models.ProductListing.AttributFilters> ComputeAttributsToRender()
        {
            var result = new List<Models.ProductListing.AttributFilters>();

            // les attributs qui filtrent déjà, cas spécial pour forcer à faire le rendu
            if (_listing.AttributFilters != null)
            {
                // Attributes currently filtering are rendered first, once each, even when several
                // of their values are selected.
                foreach (var idAttribut in _listing.AttributFilters.Select(af => af.IdAttribut).Distinct())
                {
                    AddFilterForAttribut(idAttribut, result);
                }
            }

            // les attributs qui ne filtrent pas, afin de laisser la chance à l'usager de filtrer.
            foreach (var kv in _idAttributTotalCountUsage
                .OrderBy(kv =>
                {
                    var attribut = Db.Attributs.Cache(kv.Key);
                    return attribut?.SortingOrder ?? int.MaxValue;
                })
                .ThenByDescending(kv => _idAttributTotalCountUsage[kv.Key]))
            {
                if (!_listing.AttributFilterContains(kv.Key))
                {
                    AddFilterForAttribut(kv.Key, result);
                }
            }

            return result;
        }

        private void AddFilterForAttribut(int idAttribut, List<Models.ProductListing.AttributFilters> result)
        {
            var attribut = Db.Attributs.Get(idAttribut);
            if (attribut == null)
                return;

            var values = attribut.ValuesSorted;
            // Leaves count null when no listed product uses the attribute.
            _countPerAttributValues.TryGetValue(idAttribut, out var count);

            if (_listing.AttributFilterContains(idAttribut))
            {
                // For an attribute that is filtering, the counts are replaced by those from the
                // listing. A false result drops the attribute.
                if (!_listing.GetCountPerAttributValue(attribut, values, out count))
                {
                    return;
                }
            }

            if (attribut.IsYesOrNo)
            {
                // valeur "oui"
                count.TryGetValue(1, out var nbYes);
                // A yes/no filter is hidden when no product, or every product, has yes, since it
                // would not narrow the listing.
                if (nbYes == 0 || nbYes == _nbProductsTotal)
                {
                    return;
                }

                // valeur "non"
                count[2] = _nbProductsTotal - nbYes;
            }

            // A single value would not narrow the listing, so no filter is shown.
            if (count.Count == 1)
            {
                return;
            }

            var values2 = new List<AttributeValueCount>();
            // Walking ValuesSorted keeps the attribute's configured order. Values with no products
            // or a blank title are dropped.
            foreach (var av in values)
            {
                if (count.ContainsKey(av.Id))
                {
                    var avTitle = av.Title;
                    if (string.IsNullOrWhiteSpace(avTitle))
                    {
                        continue;
                    }

                    var avc = new AttributeValueCount(av.Id, avTitle);
                    avc.Checked = _listing.AttributFilterContains(attribut.Id, av.Id);
                    avc.Count = count[av.Id];
                    // A checked value links to the listing without it, and an unchecked one links
                    // to the listing with it added.
                    if (avc.Checked)
                    {
                        avc.Url = _listing.ToUrlWithoutAttribut(attribut.Id, av.Id);
                    }
                    else
                    {
                        avc.Url = _listing.ToUrlWithAttribut(attribut.Id, av.Id);
                    }

                    values2.Add(avc);
                }
            }

            var row = new Models.ProductListing.AttributFilters(attribut) { Filters = values2 };
            result.Add(row);
        }

        private bool IsAttributeVisibleForFilter(int idAttribut)
        {
            // Visibility is cached per attribute because it is asked for every attribute of every
            // product.
            if (_idCategoryVisibilityCaching.TryGetValue(idAttribut, out var visible))
            {
                return visible;
            }

            var attribut = Db.Attributs.Get(idAttribut);
            // An attribute is visible only if it is shown online, enabled for the left menu and
            // assignable to the listing's category.
            visible = attribut != null && attribut.VisibleOnline && attribut.FilterLeftMenu && attribut.CanBeAssignedToCategory(_categoryFilter);
            _idCategoryVisibilityCaching[idAttribut] = visible;
            return visible;
        }
    }
}
