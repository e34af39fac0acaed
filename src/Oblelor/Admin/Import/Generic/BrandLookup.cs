using System;
using System.Collections.Generic;
using Oblelor.Database;
using Pos.Shared;

namespace Oblelor.Admin.Import.Generic
{
    /// <summary>
    /// Brand names are compared case-insensitively with the current culture; on duplicate titles
    /// the last one wins.
    /// </summary>
    public class BrandLookup
    {
        private readonly DatabaseCategory _brandSubDbServer;
        private Dictionary<string, Category> _brandLookup;

        public BrandLookup(DatabaseCategory brandSubDbServer)
        {
            _brandSubDbServer = brandSubDbServer;
        }

        private Dictionary<string, Category> Lookup
        {
            // Loads all brands on first access and caches them for the life of this instance, so
            // brands added later are not seen.
            get
            {
                if (_brandLookup == null)
                {
                    _brandLookup = new Dictionary<string, Category>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (var brand in _brandSubDbServer.FindByType(CategoryType.Brand))
                    {
                        var name = brand.Title;
                        if (string.IsNullOrWhiteSpace(name) == false)
                        {
                            _brandLookup[name] = brand;
                        }
                    }
                }

                return _brandLookup;
            }
        }

        /// <summary>
        /// A null name makes the dictionary lookup throw.
        /// </summary>
        public Category GetByName(string brandName)
        {
            return Lookup.GetValueOrDefault(brandName);
        }
    }
}
