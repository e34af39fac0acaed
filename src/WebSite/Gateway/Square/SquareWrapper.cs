using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using Oblelor;
using Pos.Shared;
using Square.Connect.Api;
using Square.Connect.Client;
using Square.Connect.Model;
using WebSite.Admin;

namespace WebSite.Gateway.Square {
    /// <summary>
    /// Wraps the Square API for checkout, payment check and catalog import. Every instance lists
    /// the locations first.
    /// </summary>
    public class SquareWrapper {

        private readonly string _locationId;

        public static void Log(string msg)
        {
            Pos.LogFile.Log("square", msg, true, true);
        }

        public SquareWrapper() {
            // Sets the shared default access token, which every Square API object in the process
            // then uses.
            Configuration.Default.AccessToken = Settings.Current.SquareApiKey;
            var locationsApi = new LocationsApi();
            var response = locationsApi.ListLocations();
            // Uses the first location; an account without locations throws here.
            _locationId = response.Locations[0].Id;
        }

        /// <summary>
        /// Return url to make the payment. The user will be redirect to this url to make the final checkout
        /// </summary>
        public string Checkout(InternetOrder order) {
            // The whole order goes to Square as one line item at TotalToPaid, not item by item.
            var lineItems = new List<CreateOrderRequestLineItem>();
            var taxes = new List<CreateOrderRequestTax>();
            // Taxes are INCLUSIVE, so they are counted within the line price and do not raise it.
            if (order.Tax1 > 0) taxes.Add(new CreateOrderRequestTax(null, Translation.GetText("Tax1"), CreateOrderRequestTax.TypeEnum.INCLUSIVE, order.Tax.Tax1.ToString()));
            if (order.Tax2 > 0) taxes.Add(new CreateOrderRequestTax(null, Translation.GetText("Tax2"), CreateOrderRequestTax.TypeEnum.INCLUSIVE, order.Tax.Tax2.ToString()));
            // The amount is in cents and truncated: 12.345 becomes 1234.
            var lineItem = new CreateOrderRequestLineItem($"{Translation.GetText("PurchaseOrder")} {order.IdStr}", "1",
                new Money((long)(order.TotalToPaid * 100), Money.CurrencyEnum.CAD),
                taxes: taxes
            );
            lineItems.Add(lineItem);
            // A fresh GUID makes every call a new checkout, so calling Checkout again never reuses
            // an earlier one.
            string idempotencyKey = order.IdStr + Guid.NewGuid();
            var orderRequest = new CreateOrderRequest(idempotencyKey, order.IdStr, lineItems);
            var customer = order.Customer;
            var checkoutRequest = new CreateCheckoutRequest(idempotencyKey, orderRequest,false, Settings.Current.Email, customer.Email);
            // The redirect host comes from the current request, so this needs an HTTP context.
            checkoutRequest.RedirectUrl = new Uri(HttpContext.Current.Request.Url, $"/{SquareCallback.Url}").ToString();
            Log(Newtonsoft.Json.JsonConvert.SerializeObject(checkoutRequest));
            var checkoutApi = new CheckoutApi();
            var result = checkoutApi.CreateCheckout(_locationId, checkoutRequest);
            // The checkout id is saved on the order before the user is sent away.
            order.GatewayIdTransaction = result.Checkout.Id;
            Log("GatewayIdTransaction: " + order.GatewayIdTransaction);
            order.Save("Square checkout begin");
            return result.Checkout.CheckoutPageUrl;
        }

        public void CheckTransaction(string transactionId, InternetOrder order) {
            if (string.IsNullOrWhiteSpace(transactionId)) {
                throw new OblelorException("Square transaction id is missing for order " + order.IdStr);
            }
            // Errors still present after all retries are reported below as "not found".
            var response = RetrieveTransactionWithRetry(transactionId);
            if (response.Errors != null && response.Errors.Count > 0 || response.Transaction == null) {
                throw new OblelorException("Square transaction " + transactionId + " not found");
            }
            var squareTransaction = response.Transaction;
            // Rejects a transaction made for another order, since both ids arrive in the query
            // string.
            if (squareTransaction.ReferenceId != order.IdStr) {
                throw new OblelorException("Square transaction " + transactionId + " does not belong to order " + order.IdStr);
            }
            // Sums all tenders in cents. Paying more than the total is accepted and paying less
            // throws. The expected amount is truncated as in Checkout, so 10.999 expects 1099.
            long paid = squareTransaction.Tenders?.Sum(t => t.AmountMoney?.Amount ?? 0) ?? 0;
            if (paid < (long)(order.TotalToPaid * 100)) {
                throw new OblelorException("Square transaction " + transactionId + " amount does not match order " + order.IdStr);
            }
            decimal total = order.TotalToPaid;
            long fee = 0;
            // Confirmed for the order total, not for the amount paid, with zero fee.
            order.SetAsConfirmed(PaymentMethod.Square, total, fee);
        }

        /// <summary>
        /// There is usually a delay after the user successfully pay them get redirected with transaction id in the query string param
        /// </summary>
        private RetrieveTransactionResponse RetrieveTransactionWithRetry(string transactionId, int retry = 0) {
            // Retries while Square reports errors, at most six more attempts, waiting 1, 2, … 6
            // seconds (21 seconds in all). The last response is returned even if it still has
            // errors.
            var transactionApi = new TransactionsApi();
            var response = transactionApi.RetrieveTransaction(_locationId, transactionId);

            if (response.Errors != null) {
                if (retry <= 5) {
                    retry++;
                    Thread.Sleep(TimeSpan.FromSeconds(retry));
                    return RetrieveTransactionWithRetry(transactionId, retry);
                }
            }
            return response;
        }

        /// <summary>
        /// Use variation id as code ref (barcode)
        /// </summary>
        public void ImportProducts(bool importNew, bool importexisting, bool importProperties, bool importPhoto, bool importInventory) {
            // Matching is by CodeRef, which holds the Square variation id. Products without a
            // CodeRef are never matched, and when two share a CodeRef the last one wins.
            var catalogApi = new CatalogApi();
            var inventoryApi = new InventoryApi();
            // Parameter = link info
            var photoIdsToImport = new Dictionary<string, List<Product>>();
            // Parameter = catalog id
            // This dictionary include the imported and exising product
            var productsByCodeRef = new Dictionary<string, Product>();
            foreach (var p in Product.FindAll(false)) {
                if (!string.IsNullOrWhiteSpace(p.CodeRef)) {
                    productsByCodeRef[p.CodeRef] = p;
                }
            }

            // All stock differences go into one restock transaction. It is saved at the end, and
            // only if it has lines.
            var transaction = new Pos.Shared.Transaction();
            transaction.Type = TransactionType.ReStock;
            transaction.IdStore = Settings.Current.IdStore;

            var categories = new Dictionary<string, Category>();
            ListCatalogResponse catalog = null;
            // Pages through the categories until Square returns no cursor.
            while (catalog == null || catalog.Cursor != null) {
                catalog = catalogApi.ListCatalog(catalog?.Cursor, "CATEGORY");

                foreach (var o in catalog.Objects) {
                    string code = o.CategoryData.Name;
                    string department = null;
                    // A category named "A - Shoes" gives code "A" and department "Shoes". The
                    // split is at the first hyphen, and a name without one gets no department.
                    int hyphenPos = code.IndexOf("-");
                    if (hyphenPos != -1) {
                        department = code.Substring(hyphenPos + 1).Trim();
                        code = code.Substring(0, hyphenPos).Trim();
                    }
                    categories[o.Id] = ImportProductHelper.GetCategoryOrCreated(code, department);// Make sure category exists
                }
            }


            ListCatalogResponse resp = null;
            // Inventory id = idCatalog
            var toMgt = new Dictionary<string, Product>();
            while (resp == null || resp.Cursor != null) {
                resp = catalogApi.ListCatalog(resp?.Cursor, "ITEM");

                foreach (var o in resp.Objects) {
                    // Deleted objects, non-items and items without variations are skipped. Each
                    // variation becomes its own product.
                    if (o.IsDeleted != true && o.Type == "ITEM" && o.ItemData != null) {
                        var item = o.ItemData;
                        if (item.Variations == null || item.Variations.Count == 0) continue;
                        Category category = null;
                        if (!string.IsNullOrWhiteSpace(item.CategoryId)) {
                            categories.TryGetValue(item.CategoryId, out category);
                        }
                        foreach (var variation in item.Variations) {
                            if (!productsByCodeRef.TryGetValue(variation.Id, out var product)) {
                                // importNew and importexisting decide which variations are touched
                                // at all; the other flags choose what gets updated.
                                if (!importNew) continue;
                                product = new Product(true);
                            }
                            else {
                                if (!importexisting) continue;
                            }

                            if (importProperties) {
                                product.CodeRef = variation.Id;
                                product.TitleFr = item.Name;
                                var varInfo = variation.ItemVariationData;
                                // The variant name is stored only when the item has several
                                // variations.
                                if (item.Variations.Count > 1 && !string.IsNullOrWhiteSpace(varInfo.Name)) {
                                    ImportProductHelper.AddAttrib(product, "Variant", varInfo.Name);
                                }
                                product.Barcodes = varInfo.Upc;
                                if (varInfo.PriceMoney != null) {
                                    // Square prices are in cents: 1999 becomes 19.99.
                                    product.Price = Util.SafeDivision(varInfo.PriceMoney.Amount.GetValueOrDefault(), 100);
                                }
                                product.Code = varInfo.Sku;
                                product.DescriptionFr = item.Description;
                                if (category != null) {
                                    // The category is applied only when the default category id is
                                    // 0 or 1, so a category set later by hand is kept on
                                    // re-import.
                                    if (product.IdCategoryDefault == 0 || product.IdCategoryDefault == 1) {
                                        product.IdCategoryDefault = category.Id;
                                    }
                                }
                                product.Save();
                            }
                            if (importInventory) {
                                // Dictionary.Add throws if the same variation id shows up twice.
                                toMgt.Add(variation.Id, product);

                            }
                            if (importPhoto) {
                                if (!string.IsNullOrWhiteSpace(variation.ImageId)) {
                                    // Both the variation image and the item image are queued, so
                                    // one product can sit in two lists.
                                    photoIdsToImport.AddToList(variation.ImageId, product);
                                }
                                if (!string.IsNullOrWhiteSpace(o.ImageId)) {
                                    photoIdsToImport.AddToList(o.ImageId, product);
                                }
                            }
                        }
                    }
                }
            }

            if (photoIdsToImport.Count > 0) {
                // All queued images are fetched in a single batch request.
                foreach (var photo in catalogApi.BatchRetrieveCatalogObjects(new BatchRetrieveCatalogObjectsRequest(new List<string>(photoIdsToImport.Keys))).Objects) {
                    if (photoIdsToImport.TryGetValue(photo.Id, out var list)) {
                        int idPicture = 0;
                        foreach (var product in list) {
                            // The image is stored once, for the first product, and the same
                            // picture id is reused for the rest.
                            if (idPicture == 0) {
                                idPicture = ImportProductHelper.AddImageToProduct(product, photo.ImageData.Url);
                            }
                            product.PictureId = idPicture;
                            product.Save();
                        }
                    }
                }
            }

            // Inventory ids are sent 1000 at a time, and each batch is paged by cursor. Example:
            // 2500 ids make requests for 1000, 1000 and 500.
            const int maxPerSearchInventory = 1000;
            for (int skip = 0; skip < toMgt.Count; skip += maxPerSearchInventory) {
                BatchRetrieveInventoryCountsResponse response = null;
                while (response == null || response.Cursor != null) {
                    response = inventoryApi.BatchRetrieveInventoryCounts(new BatchRetrieveInventoryCountsRequest(toMgt.Keys.Skip(skip).Take(maxPerSearchInventory).ToList(), cursor: response?.Cursor));
                    if (response.Counts != null) {
                        foreach (var v in response.Counts) {
                            if (toMgt.TryGetValue(v.CatalogObjectId, out var product)) {
                                decimal qty = Util.StrToDecimal(v.Quantity);
                                // Only products whose stock differs from Square's count get a
                                // line. Its quantity is current stock minus that count.
                                if (product.InStock != qty) {
                                    transaction.AddLine(product, product.InStock - qty);
                                }
                            }
                        }
                    }
                }
            }

            if (transaction.Lines.Count > 0) {
                transaction.Save();
            }
        }
    }
}
