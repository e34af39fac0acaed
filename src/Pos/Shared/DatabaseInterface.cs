using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor;
using WebSite;

namespace Pos.Shared
{
    public static class DatabaseInterface
    {
        public static IEnumerable<Attribut> Attributs { get { return GlobalDb.DefaultNotNull.Attributs.Find(); } }

        public static int AttributsVersion { get; set; }

        public static Product LoadProduct(int id)
        {
            return Product.Cache(id);
        }

        #region 'Stores'

        public static IEnumerable<Store> ActiveStoresOnline { get { return GetActiveStoresOnline(null); } }

        public static IEnumerable<Store> GetActiveStoresOnline(InternetOrder order)
        {
            return GlobalDb.DefaultNotNull.Stores.ActiveStores.Where(s => s.VisibleOnline && s.IsVisibleTo(order));
        }

        public static IEnumerable<Store> StoreOnlineThatShip(InternetOrder order)
        {
            // Stores shipping from inventory qualify even when not visible online; the others must
            // be visible online and ship by mail.
            return GlobalDb.DefaultNotNull.Stores.ActiveStores.Where(s => (s.VisibleOnline && s.ShipByMail || s.InventoryForShipping) && s.IsVisibleTo(order));
        }

        public static IEnumerable<Store> StoreOnlineThatShipOrPickup(InternetOrder order)
        {
            // InventoryForShipping stores are included regardless of visibility or delivery
            // options.
            return GlobalDb.DefaultNotNull.Stores.ActiveStores.Where(s => s.InventoryForShipping ||
                s.VisibleOnline && s.IsVisibleTo(order) && (s.Can(DeliveryOption.Shop) || s.Can(DeliveryOption.Pickup) || s.Can(DeliveryOption.MailShop) || s.Can(DeliveryOption.MailPickup)));
        }

        public static IEnumerable<Store> StoresThatCanDelivery(InternetOrder order, DeliveryOption delivery)
        {
            // Only stores visible to the order are returned.
            return GlobalDb.DefaultNotNull.Stores.ActiveStores.Where(s => s.VisibleOnline && s.IsVisibleTo(order) && s.Can(delivery));
        }

        public static IEnumerable<Store> StoresWithAccess
        {
            get { return GlobalDb.DefaultNotNull.Stores.ActiveStores.Where(s => SessionVariable.HasAccess(s.Id)); }
        }

        public static bool IsMultipleStore
        {
            get { return GlobalDb.DefaultNotNull.Stores.IsMultipleStore; }
        }

        public static string GetStoreName(int id)
        {
            return GlobalDb.DefaultNotNull.Stores.GetStoreName(id);
        }

        #endregion

        #region 'Points'

        public static bool HasPoint { get { return Settings.Current.EnablePoints; } }
        public static int ReceivePoints { get { return Settings.Current.PointsReceived; } }
        public static int ReceivePointsEvery { get { return Settings.Current.StampReceiveEvery; } }
        public static bool PointsNotGivenIfAnyRebate { get { return Settings.Current.PointsNotGivenIfAnyRebate; } }

        #endregion

        public static IEnumerable<Promotion> GetPromotions()
        {
            return Promotion.FindAll();
        }

        public static Promotion GetPromotion(int idPromotion)
        {
            return Promotion.Cache(idPromotion);
        }

        internal static IEnumerable<Tax> GetTaxes()
        {
            return Tax.All;
        }

        public static Tax GetTaxe(char taxCode)
        {
            return Tax.Cache(taxCode);
        }

        /// <summary>
        /// Used when no pattern is configured in settings.
        /// </summary>
        public static string GiftCardPattern { get { return Settings.Current.GiftCardPattern ?? "^((208[0-9]{8})|(1[789][0-9]{6}))$"; } }

        public static int SortingDefaultAttrib { get { return Settings.Current.SortingDefaultAttrib; } }

        public static IList<Product> GetGroupOfFromUri(string productKey)
        {
            // The raw key is tried first; the decoded one only when that fails and decoding
            // changed the string.
            var lp = GetGroupOf(productKey);
            // decode must happen after searching in case the string contains an "&" that wont be found
            if (lp == null)
            {
                var productKeyDecoded = System.Web.HttpUtility.UrlDecode(productKey);
                if (productKeyDecoded != productKey)
                    lp = GetGroupOf(productKeyDecoded);
            }
            return lp;

        }

        public static IList<Product> GetGroupOf(string productKey, bool allProducts = false)
        {
            if (String.IsNullOrWhiteSpace(productKey))
                return null;

            // Loading all web site products builds the key index when it does not exist yet.
            if (Product.IndexProductByKey == null)
                Product.AllWebSiteDictionary(false);

            Product.IndexProductByKey.TryGetValue(productKey, out HashSet<int> idProds);

            if (idProds == null)
                return null;

            var result = new List<Product>();
            // Copied to an array so the set can change while products are being loaded.
            foreach (var idProd in idProds.ToArray())
            {
                var p = LoadProduct(idProd);
                if (p != null)
                {
                    // Bulk reference and bulk purchase products are kept only when viewable
                    // online, unless allProducts is set.
                    if (allProducts || !(p.IsBulkReference || p.BulkPurchase) || p.CanBeViewOnline)
                        result.Add(p);
                }
            }
            return result;
        }
    }
}
