using Pos.Shared;
using System.Collections.Generic;
using System.Linq;

namespace Oblelor.Controllers {

    public class ProductController {

        public readonly IDatabase Db;

        ISettings Settings => Db.Settings;

        public ProductController(IDatabase db) {
            Db = db;
        }

        /// <summary>
        /// Deleted products are handled first and return their own id; a new product (id 0) returns
        /// the id produced by Save. Updates copy the incoming data onto the cached instance and
        /// return the incoming id even when no cached product exists, in which case nothing is
        /// saved.
        /// </summary>
        public int UpdateProduct(Product product) {

            // Delete
            if (product.IsDeleted) {
                product.Delete();
                return product.Id;
            }

            // New Product
            if (product.Id == 0) {
                product.DateModified = UtilWeb.GetCurrentDate();
                return product.Save();
            }

            // Update a product
            var p = Product.Cache(product.Id);
            if (p != null) {
                // The modification notice and the red-flag check both compare the cached state
                // with the incoming one, so they must run before CopyDataFrom overwrites the
                // cached values.
                Product.CacheChangeProductModified(p, product);
                CheckPriceChangeRedFlag(p, product);
                p.CopyDataFrom(product);
                p.DateModified = UtilWeb.GetCurrentDate();
                p.Save();
            }

            return product.Id;
        }

        void CheckPriceChangeRedFlag(Product before, Product product) {
            // When any active store has its own non-zero price, each store is judged on its own
            // price; otherwise every store is judged on the general price, liquidation price and
            // profit percentage.
            if (Settings.FlagRed) { // red flag on price variation
                if (Db.Stores.ActiveStores.Any(store => product.GetInventoryForStore(store.Id).Price != 0)) {
                    foreach (var store in Db.Stores.ActiveStores) {
                        var inv = product.GetInventoryForStore(store.Id);
                        bool isChanged, isIncreased;
                        if (inv.Price != 0) { // compare price for store
                            var priceBeforeChange = before.GetInventoryForStore(store.Id).Price;
                            isChanged = inv.Price != priceBeforeChange;
                            isIncreased = inv.Price > priceBeforeChange;
                        } else { // compare general inventory price
                            isChanged = before._price != product._price ||
                                            before.PriceLiquidation != product.PriceLiquidation ||
                                            before.ProfitPercentage != product.ProfitPercentage;
                            isIncreased = isChanged && (before.Price < product.Price ||
                                                        before.PriceLiquidation < product.PriceLiquidation ||
                                                        before.ProfitPercentage < product.ProfitPercentage);
                        }
                        // With FlagRedIncreaseOnly set only increases raise a flag; otherwise any
                        // change does. Example: a store price going from 10 to 8 is flagged only
                        // when that setting is off.
                        if (isIncreased || (isChanged && !Settings.FlagRedIncreaseOnly)) {
                            // Stores with no stock are skipped unless FlagRedWithoutInventory is
                            // set.
                            if (Settings.FlagRedWithoutInventory || inv.Qty > 0) {
                                inv.FlagPriceChange = new EmployeeDate("");
                            }

                        }
                    }
                } else { // no store price, use general price
                    foreach (var store in Db.Stores.ActiveStores) {
                        var inv = product.GetInventoryForStore(store.Id);
                        var isChanged = before.Price != product.Price ||
                            before.PriceLiquidation != product.PriceLiquidation ||
                            before.ProfitPercentage != product.ProfitPercentage;
                        if ((isChanged && (before.Price < product.Price ||
                             before.PriceLiquidation < product.PriceLiquidation ||
                             before.ProfitPercentage < product.ProfitPercentage)) || (isChanged && !Settings.FlagRedIncreaseOnly)) {
                            if (Settings.FlagRedWithoutInventory || inv.Qty > 0) {
                                inv.FlagPriceChange = new EmployeeDate("");
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when anything on the product was altered, so the caller knows whether to
        /// save it.
        /// </summary>
        public bool FixCategory(Product product) {
            bool changed = false;

            // Fix Default Category
            if (product.IdCategoryDefault != 0) {
                var cat = Db.Categories.Get(product.IdCategoryDefault);
                // A default category that no longer exists, or is marked secondary-only or
                // without-product, is cleared so it can be chosen again below.
                if (cat == null || cat.SecondaryCategoryOnly || cat.WithoutProduct) {
                    changed = true;
                    product.IdCategoryDefault = 0;
                }
            }

            // Fix Category
            if (product.IdCategories != null) {                
                // The loop runs over a copy because the set is changed inside it. When a category
                // and one of its ancestors are both listed, only the most specific one is kept.
                foreach (var idCat in product.IdCategories.ToArray()) { // remove ancestor category from category list 
                    var cat = Db.Categories.Get(idCat);
                    if( cat == null) { // error deleted
                        product.IdCategories.Remove(idCat);
                        changed = true;
                    } else {
                        var ancestor = Db.Categories.Get(cat.IdParent);
                        int revertLoop = 0;
                        while (ancestor != null ) {
                            if (product.IdCategories.Contains(ancestor.Id)) {
                                product.IdCategories.Remove(ancestor.Id);
                                changed = true;
                            }
                            ancestor = Db.Categories.Get(ancestor.IdParent);
                            // Caps the parent walk at roughly a hundred steps so a cycle in the
                            // category parents cannot hang the loop.
                            if (revertLoop++ > 100) {
                                break;
                            }
                        }
                    }
                }
            }

            // Default Category to first category
            if (product.IdCategoryDefault == 0 && product.IdCategories != null) {
                // A result of 0 means no suitable category was found, and the default then stays
                // empty. This lookup assumes every remaining id resolves, since deleted ids were
                // removed above.
                var firstIdCat = product.IdCategories.FirstOrDefault(idCat => {
                    var cat = Db.Categories.Get(idCat);
                    return !cat.SecondaryCategoryOnly && !cat.WithoutProduct;
                });
                if( firstIdCat != 0) {
                    product.IdCategoryDefault = firstIdCat;
                    changed = true;
                }
            }

            return changed;
        }

        public void AddCategory(Product product, int idCategory) {
            if (idCategory == 0) {
                return;
            }
            // Add returns false for an id already present. The new category becomes the default
            // only when it was newly added and the current default is not in the list.
            var added = product.IdCategories.Add(idCategory);
            if (added && !product.IdCategories.Contains(product.IdCategoryDefault )) {
                product.IdCategoryDefault = idCategory;
            }
        }

    }
}
