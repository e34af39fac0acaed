using Oblelor.Database;
using System.Collections.Generic;
using System;
using Pos.Shared;
using System.Linq;

namespace Oblelor.Import
{
    /// <summary>
    /// Resolves import attribute names to attributes, creating missing ones, and assigns attribute
    /// values to products. Lookups are cached for the life of the instance.
    /// </summary>
    public class ImportHelper
    {
        Dictionary<string, Attribut> _attributLookupByName;
        Dictionary<int, Attribut> _attributLookupByIdRef;
        private readonly IDatabase _db;
        private int _attribDisplayOrder;

        public ImportHelper(IDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Get/Create an attribut
        /// </summary>
        public int GetAttributId(string t)
        {
            return GetAttribut(t)?.Id ?? 0;
        }

        public Attribut GetAttribut(string attributName)
        {
            if (string.IsNullOrWhiteSpace(attributName))
            {
                return null;
            }

            EnsureAttribLookupAreCreated();

            // A name not yet known creates and saves a new attribute, then caches it so later rows
            // in the same import reuse it instead of creating duplicates.
            if (!_attributLookupByName.TryGetValue(attributName, out var attribut))
            {
                attribut = new Attribut(_db)
                {
                    NameFr = attributName,
                    AddToDescription = true,
                    CanAssignMultipleValues = true,
                    DisplayOrder = GetNextAttributDisplayOrder(),
                    SortingAutomatic = true,
                };
                attribut.Save();
                _attributLookupByName[attributName] = attribut;
            }

            return attribut;
        }

        private int GetNextAttributDisplayOrder()
        {
            // Zero means the order has not been loaded yet. The first call scans existing
            // attributes for the highest display order, and later calls only increment it.
            if (_attribDisplayOrder == 0)
            {
                foreach (var attrib in _db.Attributs.Find())
                {
                    // Attributes without a French name are left out of the display order
                    // computation.
                    if (attrib.NameFr == null)
                    {
                        continue;
                    }
                    _attribDisplayOrder = Math.Max(_attribDisplayOrder, attrib.DisplayOrder);
                }
            }

            return _attribDisplayOrder++;
        }

        public void SetAttribut(Product pro, int idAttribut, string value)
        {
            // GetAttributId returns 0 for blank or unresolved names, so those calls do nothing.
            if (idAttribut == 0 || string.IsNullOrWhiteSpace(value))
            {
                // si pas d'id ou pas de valeur, on ignore.
                return;
            }

            // Matching against existing titles is done on the normalized value, so titles
            // differing only in what LowerCaseName changes share one value.
            value = Util.LowerCaseName(value, false);
            var attribConfig = _db.Attributs.Cache(idAttribut);
            if (attribConfig == null)
            {
                return;
            }

            if (attribConfig.Values == null)
            {
                attribConfig.Values = new List<AttributValue>();
            }

            // Yes/no attributes store 1 for yes. A value that does not read as true sets nothing.
            if (attribConfig.IsYesOrNo)
            {
                if (Util.StrToBool(value, false))
                {
                    // valeur "oui"
                    pro.AttributSet(idAttribut, 1);
                }
            }
            else
            {
                // Matches either the French or the English title. An unknown value is added to the
                // attribute and saved before its Id is assigned to the product.
                var attribConfigValue = attribConfig.Values.FirstOrDefault(av => av.TitleFr == value || av.TitleEn == value);
                if (attribConfigValue == null)
                {
                    // just in time create attrib value in database
                    attribConfigValue = new AttributValue { TitleFr = value };
                    attribConfig.Values.Add(attribConfigValue);
                    attribConfig.Save();
                }

                // ajoute l'attribut au produit
                pro.AttributeValues?.Remove(idAttribut); // reset attribut en cas qu'il l'avait déja une fois
                pro.AttributSet(idAttribut, attribConfigValue.Id);
            }
        }

        public void SetAttribut(Product pro, string attributTitle, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            var idAttribut = GetAttributId(attributTitle);
            SetAttribut(pro, idAttribut, value);
        }

        /// <summary>
        /// Built once per instance from the database. Attributes created afterwards are added only
        /// to the name map.
        /// </summary>
        private void EnsureAttribLookupAreCreated()
        {
            if (_attributLookupByName == null)
            {
                _attributLookupByName = new Dictionary<string, Attribut>();
                _attributLookupByIdRef = new Dictionary<int, Attribut>();
                foreach (var attrib in _db.Attributs.Find())
                {
                    if (attrib.ImportRef != 0)
                    {
                        _attributLookupByIdRef[attrib.ImportRef] = attrib;
                    }
                    _attributLookupByName[attrib.Name] = attrib;
                }
            }
        }
    }
}
