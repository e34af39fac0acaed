using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Api.Ecommerce;
using Pos.Shared;
using WebSite;
using WebSite.Api;
using static WebSite.Api.ApiCategories;
using Oblelor.Api.Web;
using System.IO.Compression;
using System.Diagnostics;

namespace Oblelor.Api.Ecommerce
{
    /// <summary>
    /// Builds the public catalog export. The fields collect state across one Process call, so each
    /// instance should serve a single export.
    /// </summary>
    public class ApiEcommercePublic : ApiObject<Nothing, EcommercePublic>
    {
        private readonly Settings _settings;
        readonly List<Oblelor.Attribut> _attribExport;
        readonly List<Oblelor.Attribut> _attribMatrix;
        readonly HashSet<int> _idCategoriesUsed;
        readonly HashSet<int> _articleExported;
        readonly InternetOrder _priceContext;
        readonly HashSet<int> _brandUsed;
        readonly EcommercePublic result;

        public ApiEcommercePublic() : base("api/ecommerce/public")
        {
            _settings = Pos.Shared.Settings.Current;
            _attribExport = new List<Oblelor.Attribut>();
            _attribMatrix = new List<Oblelor.Attribut>();
            _idCategoriesUsed = new HashSet<int>();
            _articleExported = new HashSet<int>();
            _priceContext = InternetOrder.AnonymousInternetOrder;
            _brandUsed = new HashSet<int>();
            result = new EcommercePublic();
        }

        public override EcommercePublic Process(Nothing input)
        {
            // These lists are appended to, not replaced, so a second Process call on the same
            // instance would list each attribute twice.
            _attribExport.AddRange(Db.Attributs.Find().Where(a => a.ExportOnline));
            _attribMatrix.AddRange(Db.Attributs.Find().Where(a => a.IsMatrix));
            // Order matters. Stores come first so ExportInventory can fill per-store stock.
            // Products run before categories and brands, which are pruned to the ids the products
            // recorded.
            ExportStores();
            ExportProducts();
            ExportCategories();
            ExportBrands();


            return result;
        }



        private void ExportBrands()
        {
            var brands = Db.Categories
               .FindByType(CategoryType.Brand)
               .Where(c => _brandUsed.Contains(c.Id));

            foreach (var brand in brands)
            {
                result.Brands.Add(new CategoryData(brand));
            }
        }

        private void ExportCategories()
        {
            var categories = new ApiCategories()
                .Process(new ApiCategories.ApiCategoriesOptions() 
                { 
                    Level = 5 
                });

            result.Categories = categories?.ToList() ?? new List<CategoryData>();


            // Drops every category that no exported product references, but keeps a parent when
            // one of its children is used.
            RemoveCategoryNotUsed(result.Categories, _idCategoriesUsed);
        }

        private void ExportProducts()
        {
            var products = Product.AllWebSite()
                                     .Where(p => (p.ToBeExported || _settings.ExportAll) && p.CanBeExported);
            
            foreach (var product in products)
            {
                // Group members already exported under an earlier product's group are skipped, so
                // each product appears once.
                if (_articleExported.Contains(product.Id))
                    continue;
                var group = product.GetProductsSameGroup();
                // A group of one is exported as a plain product.
                if (group != null && group.Count > 1)
                {
                    ExportGroup(group, result);
                }
                else
                {
                    result.Products.Add(ExportProduct(product));
                }
            }
        }

        private void ExportStores()
        {
            if (Db.Stores.IsMultipleStore)
            {
                var stores = Db.Stores.ActiveStores.Where(s => s.VisibleOnline);
                // Stores stays null unless more than one store is visible online, and
                // ExportInventory then skips per-store stock.
                if (stores.Count() > 1)
                {
                    result.Stores = new List<StorePublic>();
                    foreach (var store in stores)
                    {
                        result.Stores.Add(new StorePublic(store));
                    }
                }
            }
        }

        private void ExportGroup(IList<Product> group, EcommercePublic result)
        {
            // The parent entry is built from the combined product, and each group member is then
            // added as a variant under it.
            var combine = ProductUtil.Combine(group);
            var pcombine = ExportProduct(combine);
            result.Products.Add(pcombine);
            // Cleared after ExportProduct, so the parent keeps its Attributes but not its Matrix,
            // and shows no stock of its own.
            pcombine.Matrix = null;
            pcombine.InStock = 0;
            foreach (var product in group)
            {
                var variants = pcombine.Variants ?? (pcombine.Variants = new List<ProductPublic>());
                var variant = ExportProduct(product);
                variants.Add(variant);
                // The variant's categories were already added to _idCategoriesUsed inside
                // ExportProduct, so clearing them here does not affect category pruning.
                variant.IdCategories = null;
            }
        }

        ProductPublic ExportProduct(Product product)
        {
            var p = new ProductPublic(product);
            foreach (var attrib in _attribExport)
            {
                var values = product.GetAttribValues(attrib.Id);
                if (values == null)
                    continue;

                (p.Attributes ?? (p.Attributes = new List<Variant>()))
                    .Add(new Variant(attrib, values));
            }
            foreach (var attrib in _attribMatrix)
            {
                var values = product.GetAttribValues(attrib.Id);
                if (values == null)
                    continue;

                (p.Matrix ?? (p.Matrix = new List<Variant>()))
                    .Add(new Variant(attrib, values));
            }

            if (p.IdCategories != null)
                _idCategoriesUsed.UnionWith(p.IdCategories);

            // Combined products get neither a discount price nor inventory.
            if(!product.IsCombine)
            {
                var promoPrice = _priceContext.GetBestPromotion(product);
                // PriceDiscount is set only when the best promotion changes the price; otherwise
                // it stays 0.
                if (promoPrice.SinglePrice != p.Price)
                {
                    p.PriceDiscount = promoPrice.SinglePrice;
                    if(promoPrice.SinglePromo != null)
                        p.Promotion = promoPrice.SinglePromo.DescriptionShort
                            ?? promoPrice.SinglePromo.Description;
                }
                ExportInventory(product, p);
            }
            // Recording the id here is what lets ExportProducts skip group members later.
            _articleExported.Add(p.Id);
            _brandUsed.Add(p.IdBrand);
            return p;
        }

        private void ExportInventory(Product product, ProductPublic productPublic)
        {
            if (product.Type != ProductType.NonInventoryProduct)
            {
                // Non-inventory products keep InStock at 0. The int cast truncates toward zero, so
                // 2.7 becomes 2.
                productPublic.InStock = (int) product.InStockOrCanBeCreatedOnline(_priceContext);
                
                if (result.Stores != null)
                {
                    var inStockPerStore = productPublic.InStockPerStore =
                        new Dictionary<int, int>();
                    foreach(var s in result.Stores)
                        inStockPerStore[s.Id] = (int)product.QtyAvailableOnlineWithNegative(s.Id);
                }

            }
        }

        /// <summary>
        /// We remove category that aren't in the list of used categories
        /// We start by the children and if they have a children we repeat.
        /// </summary>
        void RemoveCategoryNotUsed(List<CategoryData> cats, HashSet<int> idCategoriesUsed)
        {
            // Iterates over a copy because the list is modified inside the loop.
            foreach (var cat in cats.ToArray())
            {
                if (!IsCategoryUsed(cat, idCategoriesUsed))
                    cats.Remove(cat);
            }
        }

        /// <summary>
        /// A category is used if its own id is referenced or any child survives pruning. Children
        /// are pruned first, recursively, so afterwards SubCategories holds only used branches.
        /// </summary>
        bool IsCategoryUsed(CategoryData cat, HashSet<int> idCategoryUsed)
        {
            if (cat.SubCategories != null)
            {
                RemoveCategoryNotUsed(cat.SubCategories, idCategoryUsed);
            }
            if (idCategoryUsed.Contains(cat.Id))
                return true;
            // A leaf whose id is unused gets removed.
            if (cat.SubCategories == null)
                return false;
            return cat.SubCategories.Any(c => IsCategoryUsed(c, idCategoryUsed));
        }
    }
}
