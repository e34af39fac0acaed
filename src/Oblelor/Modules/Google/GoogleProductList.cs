using Oblelor.Database;
using Pos.Shared;
using System.Collections.Generic;

namespace Oblelor.Modules.Google
{
    /// <summary>
    /// View models for Google Tags
    /// https://developers.google.com/ads/retail/remarketing-tag/web/guides/getting-started
    /// </summary>
    public static class GoogleProductList
    {
        public static List<GoogleProduct> GetGoogleProducts(IEnumerable<Product> products, DatabaseCategory categorySudDb,InternetOrder priceCalculator, string lang)
        {
            List<GoogleProduct> models = new List<GoogleProduct>();
            foreach (var product in products)
            { 
                var price = priceCalculator.GetPriceOf(product);
                decimal discount = 0;
                // Discount is the list price minus the computed price, and stays 0 when they
                // match.
                if (price != product.Price) discount = product.Price - price;
                models.Add(new GoogleProduct(product, categorySudDb, lang) { Discount = discount });
                // Caps the list at 24 items.
                if (models.Count >= 24) break;
            }
           
            return models;
        }

        public static List<GoogleProduct> GetGoogleProducts(this ProductListing listing, DatabaseCategory categorySudDb, InternetOrder priceCalculator, string lang)
        {
            List<GoogleProduct> models = new List<GoogleProduct>();
            foreach (var product in listing.Products)
            {
                var price = listing.GetPriceOf(product);
                decimal discount = 0;
                if (price != product.Price) discount = product.Price - price;
                models.Add(new GoogleProduct(product, categorySudDb, lang) { Discount = discount });
                // Listings are capped at 12 items.
                if (models.Count >= 12) break;
            }

            return models;
        }


        public static List<GoogleProduct> GetGoogleProducts(this InternetOrder order, DatabaseCategory categorySudDb, string lang)
        {
            List<GoogleProduct> models = new List<GoogleProduct>();
            foreach (var line in order.Lines)
            {
                models.Add(new GoogleProduct(line.Product, categorySudDb, lang)
                {
                    Quantity = (int)line.Quantity,
                    Price = line.UnitPrice,
                    Discount = Util.SafeDivision(line.Discount, line.Quantity)
                });
            }
            return models;
        }
    }
}
