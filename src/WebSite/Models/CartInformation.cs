using Oblelor;
using Oblelor.Modules.Probance;
using Pos.Shared;
using System.Collections.Generic;
using System.Linq;

namespace WebSite.Models
{
    /// <summary>
    /// Cart summary sent to the storefront, filled from the given order or, by default, the
    /// session's current order.
    /// </summary>
    public class CartInformation
    {
        private IDatabase Db = GlobalDb.DefaultNotNull;

        public string Id;
        public int NbItems;
        public decimal ItemsTotal;

        public string LastProductAddedTitle;
        public string LastProductAddedImage;
        public string LastProductAddedPrice;
        public List<InternetOrderLineApi> Lines;

        public decimal Taxes;
        public decimal Total;
        public decimal ShippingCost;
        public string Store;
        public string Error { get; set; }

        public ProbanceInfo Probance;

        public CartInformation(Product lastItemAdded = null, InternetOrder order = null, bool extraDataCompleteOrder = false)
        {
            if (order == null) 
                order = SessionVariable.CurrentOrder;

            this.Id = order.IdStr;
            this.NbItems = order.NbItems;
            this.ItemsTotal = order.SubTotalItem;
            this.Lines = order.Lines.Select(l => new InternetOrderLineApi { Qty = l.Quantity, Product = new ProductApi(l.Product, Translation.Lang, order, false, null) }).ToList();

            // Totals, store, shipping and taxes are filled only when asked for; otherwise they
            // stay 0 or null.
            if (extraDataCompleteOrder)
            {
                this.Total = order.Total;
                this.Store = Db.Stores.StoreNameOrCompanyName(order.IdStore);
                this.ShippingCost = order.ShippingCost;
                // The two tax amounts are added together into one figure.
                this.Taxes = order.Tax1 + order.Tax2;
            }
            
            if (lastItemAdded != null)
            {
                AddLastItemAdded(lastItemAdded, order);
                AddProbanceInformation(lastItemAdded, order);
            }
        }

        private void AddLastItemAdded(Product lastItemAdded, InternetOrder order)
        {
            LastProductAddedTitle = lastItemAdded.GetTitle(Settings.Current.ProductTitleWeb, lang: Translation.Lang);
            LastProductAddedImage = lastItemAdded.PictureUrlThumbnail;

            // Matches on product reference, taking the last line for that product.
            var lastItemAddedInOrder = order.Lines.LastOrDefault(l => l.Product == lastItemAdded);
            if (lastItemAddedInOrder != null)
            {
                // Unit price including sub-items, shown as currency. A line of 2 totalling 30
                // shows 15.
                LastProductAddedPrice = Util.SafeDivision(lastItemAddedInOrder.GetSubTotalIncludingSubItems(order), lastItemAddedInOrder.Quantity).ToString("c");
            }
        }
        private void AddProbanceInformation(Product lastItemAdded, InternetOrder order)
        {
            // Probance data needs a known customer and the module turned on; otherwise Probance
            // stays null.
            if (order.IdCustomer != 0)
            {
                var settings = new ProbanceSettings(Settings.Current);
                if (settings.Enable)
                {
                    Probance = new ProbanceInfo()
                    {
                        CustomerId = order.IdCustomer.ToString()
                    };

                    var probanceItem = ProbanceProduitArticle.Convert(Db, lastItemAdded);
                    Probance.ProductId = probanceItem.ProductId;
                    Probance.ArticleId = probanceItem.ArticleId;
                }
            }
        }

        public class InternetOrderLineApi
        {
            public decimal Qty;
            public ProductApi Product;
        }

        /// <summary>
        /// Short JSON names pid, aid and cid are the keys the client reads.
        /// </summary>
        public class ProbanceInfo
        {
            [Newtonsoft.Json.JsonProperty("pid")]
            public string ProductId;
            [Newtonsoft.Json.JsonProperty("aid")]
            public string ArticleId;
            [Newtonsoft.Json.JsonProperty("cid")]
            public string CustomerId;
        }
    }
}
