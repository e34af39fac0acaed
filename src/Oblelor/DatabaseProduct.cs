/*
 * Supplies product lists and picks the starred products shown first. Find chooses the source and
 * GetStar ranks favorites from it, using the settings passed in or else the shared current ones.
 */
using System.Collections.Generic;
using System.Linq;
using Pos.Shared;

namespace Oblelor
{
    public class DatabaseProduct
    {
        readonly Oblelor.Database.IDatabaseProduct _databaseProduct;
        readonly ISettings _settings;

        public DatabaseProduct(Oblelor.Database.IDatabaseProduct dbProduct, ISettings settings)
        {
            _databaseProduct = dbProduct;
            _settings = settings;
        }

        public ISettings Settings => _settings ?? Pos.Shared.Settings.Current;

        public IEnumerable<Pos.Shared.Product> Find()
        {
            // A missing store or the SQL Server store falls back to the website's full product
            // list.
            if (_databaseProduct is null || _databaseProduct.GetType() == typeof(Oblelor.Database.SqlServer.SqlServerProduct))
                return Pos.Shared.Product.AllWebSite();
            return _databaseProduct.Find().Cast<Pos.Shared.Product>().ToList();
        }

        public List<Pos.Shared.Product> GetStar()
        {
            int nbProductStar = Settings.NbStarProducts;
            System.Collections.Generic.HashSet<int> idList = new System.Collections.Generic.HashSet<int>();
            List<Pos.Shared.Product> productStarList = new List<Pos.Shared.Product>();

            foreach (var p in Find()
                .Where(p => p.IsFavorite)
                .OrderByDescending(p => p.DateProductStar))
            {
                // Caps the result at NbStarProducts distinct templates; a value of 0 or less
                // returns an empty list.
                if (idList.Count >= nbProductStar)
                    break;

                var pTemplate = p.GetTemplate();
                // Products sharing a template are added once, at the position of the most recently
                // starred one.
                if (!idList.Contains(pTemplate.Id))
                {
                    idList.Add(pTemplate.Id);
                    productStarList.Add(pTemplate);
                }
            }
            return productStarList;
        }
    }
}
