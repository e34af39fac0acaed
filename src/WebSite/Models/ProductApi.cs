using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Pos.Shared;
using Newtonsoft.Json;
using System.Web;
using Oblelor;

namespace WebSite.Models
{
    /// <summary>
    /// Serialized with DataContract rules: members without DataMember (PriceEffective, _db) never
    /// appear in the output, and EmitDefaultValue = false drops zero, false, null and default
    /// dates.
    /// </summary>
    [DataContract]
    public class ProductApi
    {
        [DataMember(EmitDefaultValue = false)]
        public int Id;

        [DataMember]
        public string Title;

        [DataMember]
        public string TitleNoExtra;

        [DataMember]
        public string TitleExtra;

        [DataMember(EmitDefaultValue = false)]
        public string TitleWeb;

        [DataMember(EmitDefaultValue = false)]
        public string Code;

        [DataMember(EmitDefaultValue = false)]
        public string Barcode;

        [DataMember(EmitDefaultValue = false)]
        public string CodeSupplier;

        [DataMember]
        public string Description;

        [DataMember]
        public string UrlImage;

        [DataMember]
        public string UrlImageBrand;

        [DataMember]
        public List<string> Photos;

        [DataMember]
        public List<ImageApi> Images;

        [DataMember]
        public decimal Price;

        [DataMember]
        public decimal PriceBase;

        /// <summary>
        /// Set only for combined products whose maximum price differs from Price, so a single price
        /// omits it.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal PriceMax;

        /// <summary>
        /// Zero means no discount; PriceEffective and the per-unit price rely on that.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal PriceDiscount;

        /// <summary>
        /// Price under a promotion valid only in store but shown online; zero when none applies.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal PriceInStore;

        [DataMember(EmitDefaultValue = false)]
        public string PromoShortInStore;

        [DataMember(EmitDefaultValue = false)]
        public string PromoShort;

        [DataMember(EmitDefaultValue = false)]
        public string PromoLong;

        [DataMember(EmitDefaultValue = false)]
        public ProductPromotion Promo;

        [DataMember]
        public int Qty;

        [DataMember]
        public int QtyFastShipping;

        [DataMember]
        public int QtyWithDelay;

        [DataMember]
        public string Url;

        [DataMember]
        public string UrlMatrix;

        /// <summary>
        /// EmitDefaultValue = false means false is omitted, so clients must read a missing value as
        /// false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool CanBeAddedToCart { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsRequiredAmount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsOutOfStock;

        [DataMember(EmitDefaultValue = false)]
        public bool Discontinued;

        [DataMember(EmitDefaultValue = false)]
        public bool SoonAvailable;

        [DataMember]
        public bool Notify;

        [DataMember(EmitDefaultValue = false)]
        public bool IsNew;

        [DataMember(EmitDefaultValue = false)]
        public bool IsPreOrder;

        [DataMember(EmitDefaultValue = false)]
        public bool IsCombine;

        [DataMember(EmitDefaultValue = false)]
        public string UrlCategory;

        [DataMember(EmitDefaultValue = false)]
        public string Category;

        [DataMember(EmitDefaultValue = false)]
        public string UrlBrand;

        [DataMember(EmitDefaultValue = false)]
        public string Brand;

        /// <summary>
        /// Set only for events or pre-order or soon-available items; otherwise default and omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public DateTime DateAvailableAt;

        [DataMember(EmitDefaultValue = false)]
        public string AvailableAt;

        [DataMember(EmitDefaultValue = false)]
        public List<ProductSpecification> Specifications { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public decimal Points;

        [DataMember(EmitDefaultValue = false)]
        public bool IsEvent;

        [DataMember(EmitDefaultValue = false)]
        public bool IsSpecialOrder;

        [DataMember(EmitDefaultValue = false)]
        public bool IsNonInventory;

        [DataMember(EmitDefaultValue = false)]
        public string TextField1;

        [DataMember(EmitDefaultValue = false)]
        public string TextField2;

        [DataMember(EmitDefaultValue = false)]
        public string TextField3;

        [DataMember]
        public List<SubItem> SubItems;

        /// <summary>
        /// Keyed by attribute id, holding that attribute's value ids; null when no attribute
        /// exported online has values.
        /// </summary>
        [DataMember]
        public Dictionary<int, HashSet<UInt16>> Attribs;

        /// <summary>
        /// Normalized volume truncated to int; zero and omitted for piece-unit or zero-volume
        /// products.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Gr;

        [DataMember(EmitDefaultValue = false)]
        public QuantityUnit PricePerUnit;

        [DataContract]
        public class ProductSpecification
        {
            [DataMember]
            public int Id { get; set; }
            [DataMember]
            public string Label { get; set; }
            [DataMember]
            public bool IsRequired { get; set; }
        }

        [DataContract]
        public class QuantityUnit
        {
            [DataMember]
            public decimal Price;
            [DataMember]
            public string Unit;
        }

        [DataMember(EmitDefaultValue = false)]
        public bool CannotBeShipped;

        /// <summary>
        /// Discounted price when one exists, else the list price; used as the unit price when
        /// computing points.
        /// </summary>
        public decimal PriceEffective 
        { 
            get 
            { 
                return PriceDiscount != 0 ? PriceDiscount : Price; 
            } 
        }

        /// <summary>
        /// Read at field initialization, before either constructor body runs.
        /// </summary>
        private IDatabase _db = GlobalDb.DefaultNotNull;

        public ProductApi()
        {

        }

        /// <summary>
        /// Builds the shopper view of a product for the given order's context; order must not be
        /// null because its price, store and customer are read. extraData adds the split titles,
        /// description, photos, full promotion and brand image.
        /// </summary>
        public ProductApi(Pos.Shared.Product product, string lang, Pos.Shared.InternetOrder order, bool extraData = false, Pos.Shared.Settings setting = null)
        {
            if (setting == null) setting = Pos.Shared.Settings.Current;
            Id = product.Id;

            if (setting.DisplayProductCodeOnline)
                Code = product.CodeOrBarcode;

            if (setting.DisplayProductBarcodeOnline)
                Barcode = product.Barcodes;

            if (setting.DisplaySupplierCodeOnline)
                CodeSupplier = product.CodeSupplier;

            Title = product.GetTitle(setting.ProductTitleWeb, null, lang);
            if (extraData)
            {
                TitleNoExtra = product.GetTitleNoExtra(lang);
                TitleExtra = product.GetTitleExtra(lang);
            }
            if (extraData)
                Description = UtilWeb.TextToHtml(product.Description);

            Price = product.Price;
            // The order-specific price can only lower Price; a higher order price is ignored.
            var priceAndPromo = order.GetPriceAndPromotionOf(product);
            if (priceAndPromo.Price < Price)
            {
                PriceDiscount = priceAndPromo.Price;
                // Unreachable after the strict less-than test, but keeps PriceDiscount at zero
                // whenever it equals Price.
                if (PriceDiscount == Price)
                    PriceDiscount = 0;
            }
            if (product.IsCombine && product.PriceMax != Price)
                PriceMax = product.PriceMax;

            Promotion promo = null;
            // Only without an active promotion on the order does the display look for an
            // in-store-only promotion, then for a group rebate template.
            if (priceAndPromo.Promotion == null)
            {
                var bestPriceInStore = product.GetBestRebate(Promotion.FilterByContext(Promotion.FindAll().Where(p => p.ValidInStore && p.VisibleOnlineIfInStoreOnly && !p.ValidOnline), InternetOrder.AnonymousInStoreOrder, null));
                if (bestPriceInStore.SinglePromo == null)
                {
                    var bestRebate = product.GetBestRebate(Promotion.FilterByContext(Promotion.FindAll().Where(p => p.IsTemplateRebateGroup), order, null));
                    if (bestRebate.GroupPromo != null)
                        promo = bestRebate.GroupPromo;
                }
                // An in-store promotion wins over the group rebate and also supplies PriceInStore
                // and its short text.
                if (bestPriceInStore.SinglePromo != null)
                {
                    promo = bestPriceInStore.SinglePromo;
                    PriceInStore = bestPriceInStore.SinglePrice;
                    PromoShortInStore = bestPriceInStore.SinglePromo.DescriptionShort;
                }
            }
            else
                promo = priceAndPromo.Promotion;
            if (promo != null)
            {
                PromoShort = promo.DescriptionShort;
                
                if (extraData)
                {
                    // The liquidation promotion's standard description is not repeated as a long
                    // text.
                    if (promo.Description != Promotion.Liquidation.Description)
                        PromoLong = promo.Description;

                    Promo = new ProductPromotion(promo);
                }
            }

            // Stock is scoped to the order's store only when store pickup is enabled.
            var orderForQty = Settings.Current.PickStoreEnable ? order : null;
            Qty = (int)product.InStockOrCanBeCreatedOnline(orderForQty);
            if (DatabaseInterface.IsMultipleStore)
            {
                QtyFastShipping = (int)product.InStockQuickShipping;
                // Example: Qty 10 with 4 in quick shipping gives QtyWithDelay 6. Both stay zero
                // with a single store.
                QtyWithDelay = Qty - QtyFastShipping;
            }

            if (extraData)
            {
                Photos = new List<string>();
                Images = new List<ImageApi>();
                foreach (var idPicture in product.PicturesIncludingCategories)
                {
                    // Photos and Images carry the same URLs; Images adds the title as description.
                    Photos.Add(Pos.Shared.Product.GetUrlPicture(idPicture, Title, 0));
                    Images.Add(new ImageApi() { Url = Pos.Shared.Product.GetUrlPicture(idPicture, Title, 0), Desc = Title });
                }
            }

            UrlImage = product.PictureUrlThumbnail;

            Url = product.GetUrl(lang);

            // Qty alone can be zero while the order's context still reports stock, so both are
            // checked.
            var hasInStock = Qty > 0 || product.IsInStock(order);

            var hasSellingRuleMax = false;
            var maxQty = product.MaxQtyOrderedOnline(order, out hasSellingRuleMax);

            // A selling-rule maximum keeps the product orderable even without stock or a positive
            // maximum.
            if (!hasSellingRuleMax && (!hasInStock || maxQty <= 0))
                IsOutOfStock = true;
            
            if (!hasInStock && product.IsSoonAvailable)
                IsOutOfStock = true;

            CanBeAddedToCart = product.CanBeAddedToCart(order);
            IsRequiredAmount = product.IsGiftCard;

            // With pickup restricted to the selected store, an item missing there cannot be added
            // even if other stores have it.
            if (!hasSellingRuleMax && CanBeAddedToCart && setting.PreventAddToCartIfOutOfStock
                && setting.PickStoreEnable
                && !setting.PickStoreCanOrderIfNotInSelectedStore && order.IdStore != 0
                && product.GetInStockOrCanBeCreated(order.IdStore) <= 0
                )
            {
                CanBeAddedToCart = false;
            }

            // Out of stock becomes discontinued when it cannot be reordered or is hidden while out
            // of stock.
            Discontinued = (IsOutOfStock && (!product.CanBeReorder || product.HideIfOutOfStock));

            IsCombine = product.IsCombine;

            var templateProduct = product.GetTemplate();
            // A variant links to its template's page; Id zero skips this.
            if (templateProduct != product && Id != 0)
                UrlMatrix = templateProduct.GetUrl(null);

            IsPreOrder = product.IsPreOrder;
            // Pre-order items are never flagged new. A combined product is new if any product in
            // its group is.
            if (!product.IsPreOrder)
            {
                if (product.IsCombine)
                {
                    var childs = product.GetProductsSameGroup();
                    if (childs != null)
                        foreach (var child in childs)
                        {
                            if (child.IsNewProduct())
                            {
                                IsNew = true;
                                break;
                            }
                        }
                }
                else
                {
                    IsNew = templateProduct.IsNewProduct();
                }
            }

            // TitleWeb never stays null here; the extra title is appended once unless already
            // contained.
            TitleWeb = product.TitleWeb == null ? "" : product.TitleWeb;
            var titleExtra = product.TitleExtra;
            if (!string.IsNullOrWhiteSpace(titleExtra) && !TitleWeb.Contains(titleExtra))
            {
                TitleWeb += " " + titleExtra;
            }

            Notify = ProductCustomerNotification.IsProductOnNotificationList(product, order.IdCustomer);

            var cat = _db.Categories.Get(product.IdCategoryDefault);
            if (cat != null)
            {
                UrlCategory = cat.GetUrl(lang);
                Category = cat.GetTitle(lang);
            }

            var brand = product.CategoryBrand;
            if (brand != null && brand.Active)
            {
                Brand = brand.GetTitle(lang);
                UrlBrand = brand.GetUrl( lang);
                if (extraData)
                    UrlImageBrand = brand.GetImageUrl(null);
            }
           
            IsEvent = product.Type == ProductType.Event;
            IsSpecialOrder = (product.Status == ProductStatus.SpecialOrder) && !hasInStock;
            IsNonInventory = product.Type == ProductType.NonInventoryProduct || product.Status == ProductStatus.SpecialOrder;
            // Precedence: (event dated today or later) OR (no stock but still orderable). The date
            // is exposed only for events or pre-order or soon-available items, yet SoonAvailable
            // is set in both cases.
            if (IsEvent && product.DateAvailableAt >= DateTime.Today || (!hasInStock && CanBeAddedToCart))
            {
                if(IsEvent || product.IsPreOrderOrSoonAvailable)
                {
                    DateAvailableAt = product.DateAvailableAt;
                    AvailableAt = product.AvailableAt.ToString("m");
                }
                SoonAvailable = true;
            }

            TextField1 = product.TextField1;
            TextField2 = product.TextField2;
            TextField3 = product.TextField3;

            // Points come from pricing a one-unit line at PriceEffective against point promotions.
            // Example: 50 stamps with exchange value 5 per 100 stamps gives 2.5; SafeDivision
            // handles a zero divisor.
            if (DatabaseInterface.HasPoint && order.CanHavePoints)
            {
                var promotionForPoints = (Pos.Shared.Promotion.FilterByContext(Pos.Shared.Promotion.FilterByPoints(DatabaseInterface.GetPromotions()), order, null));
                Pos.Shared.OrderLine line = new OrderLine();
                if (templateProduct != null)
                   line.IdProduct = templateProduct.Id;
                else
                    line.IdProduct = product.Id;
                line.Quantity = 1;
                line.PromotionActive = priceAndPromo.Promotion;
                line.UnitPriceOverrided = PriceEffective;

                int pts = Pos.Shared.OrderLine.ValueToPoints(line.ComputePointsValue(promotionForPoints));
                if (pts > 0)
                    Points = Util.SafeDivision((decimal)pts * (decimal)setting.StampExchangeValue, (decimal)setting.StampExchangeNb);
            }

            bool hasSubItems = product.SubItems != null;

            // A creation can hide its components entirely when the setting asks for it.
            if (product.IsCreation && setting.CreationHideSubItems)
                hasSubItems = false;

            // After this block Price becomes the bundle total and PriceBase keeps the product's
            // own price, so any use of Price must come first.
            if (hasSubItems)
            {
                var priceOfItem = Price;
                SubItems = new List<SubItem>();
                foreach (var subItem in product.SubItems)
                {
                    // Components no longer found in the cache are skipped silently.
                    var item = Product.Cache(subItem.Key);
                    if (item != null)
                    {
                        var apiItem = new SubItem();
                        apiItem.IdProduct = item.Id;
                        apiItem.Title = item.Title;
                        apiItem.Qty = subItem.Value;
                        apiItem.Url = item.GetUrl(null);
                        apiItem.Price = item.Price;
                        if (item.PictureId !=0)
                        {
                            apiItem.UrlImage = item.GetPictureUrl(100);
                        }
                        SubItems.Add(apiItem);

                        // Deposits are listed but not added to the total; a creation's price
                        // already includes its parts. Example: Price 10 plus 2 units at 3 gives
                        // 16.
                        if(!item.IsDeposit && !product.IsCreation)
                           priceOfItem += apiItem.Qty * item.GetPrice(apiItem.Qty);
                    }
                }
                
                PriceBase = Price;
                Price = priceOfItem;
            }

            foreach(var attr in _db.Attributs.Find().Where( a => a.ExportOnline))
            {
                var values = product.GetAttribValuesComplete(attr);
                if(values != null && values.Count != 0)
                {
                    // Created lazily, so it stays null when no attribute has values.
                    if (Attribs == null)
                        Attribs = new Dictionary<int, HashSet<UInt16>>();
                    Attribs[attr.Id] = values;
                }
            }
            if (product.Volume > 0 && product.Unit != BulkUnit.Piece)
            {
                Gr = (int)product.VolumeNormalized;

                var bqd = product.BulkQuantityDisplayed;
                if (bqd != null)
                {
                    // Uses the discounted price when present, but product.Price rather than the
                    // bundle total set above.
                    var priceByQuantity = BulkUnitExt.Convert(PriceDiscount != 0 ? PriceDiscount : product.Price, product.Volume, product.Unit, bqd.Quantity, bqd.Unit);
                    PricePerUnit = new QuantityUnit()
                    {
                        Price = priceByQuantity,
                        Unit = bqd.ToString(),
                    };
                }
            }

            CannotBeShipped = product.CannotBeShipped;

            CopyProductSpecification(product);
        }

        private void CopyProductSpecification(Pos.Shared.Product product)
        {
            Specifications = ProductSpecificationToList(product);
        }

        /// <summary>
        /// Returns null when the product has no specifications; ids not found are skipped.
        /// </summary>
        public static List<ProductSpecification> ProductSpecificationToList(Pos.Shared.Product product)
        {
            List<ProductSpecification> list = null;
            if (product.Specifications != null)
            {
                list = new List<ProductSpecification>();
                foreach (var idSpec in product.Specifications)
                {
                    var spec = GlobalDb.DefaultNotNull.Specifications.Get(idSpec);
                    if (spec != null)
                    {
                        list.Add(new ProductSpecification { Id = spec.Id, Label = spec.Label.Text, IsRequired = spec.IsRequired});
                    }
                }
            }
            return list;
        }


    }

    [DataContract]
    public class ProductPromotion
    {
        [DataMember(EmitDefaultValue = false)]
        public string Title;

        [DataMember(EmitDefaultValue = false)]
        public string Description;

        [DataMember(EmitDefaultValue = false)]
        public bool InStoreOnly;

        [DataMember(EmitDefaultValue = false)]
        public bool OnlineOnly;

        [DataMember(EmitDefaultValue = false)]
        public DateTime From;

        [DataMember(EmitDefaultValue = false)]
        public DateTime Until;

        [DataMember(EmitDefaultValue = false)]
        public bool IsLiquidation;

        [DataMember(EmitDefaultValue = false)]
        public bool IsDiscount;

        [DataMember(EmitDefaultValue = false)]
        public decimal Price;

        public ProductPromotion()
        {
        }

        /// <summary>
        /// NotOnline maps to in-store only and NotInStore to online only.
        /// </summary>
        public ProductPromotion(Promotion promotion)
        {
            Description = promotion.Description;
            Title = promotion.DescriptionShort;
            InStoreOnly = promotion.NotOnline;
            OnlineOnly = promotion.NotInStore;
            From = promotion.InfoValidFrom;
            Until = promotion.InfoValidTo;
            IsLiquidation = promotion.IsLiquidation;
            IsDiscount = promotion.IsDiscount;
        }
    }



    [DataContract]
    public class ImageApi
    {
        [DataMember]
        public string Url;

        [DataMember(EmitDefaultValue = false)]
        public string Desc;
    }

    [DataContract]
    public class SubItem
    {
        [DataMember]
        public decimal Qty;

        [DataMember]
        public int IdProduct;

        [DataMember]
        public string Title;

        [DataMember]
        public string Url;

        [DataMember]
        public string UrlImage;

        [DataMember]
        public decimal Price;
    }

    public class PromotionData
    {
        public string Title;

        public string Description;

        public bool ValidOnlyOnline;

        public bool ValidOnlyInStore;

        public DateTime? DateFrom;

        public DateTime? DateUtil;

        public string Url;

        public string ImageUrl;

        public int IdImage;

        public PromotionData()
        {
        }

        public PromotionData(Promotion promotion)
        {
            Title = promotion.DescriptionShort;
            Description = promotion.Description;
            ValidOnlyOnline = promotion.ValidOnline && !promotion.ValidInStore;
            ValidOnlyInStore = promotion.ValidInStore && !promotion.ValidOnline;
            // A start date is sent only while the promotion has not started.
            if (promotion.InfoValidFrom > DateTime.Now)
                DateFrom = promotion.InfoValidFrom;

            // MinValue and MaxValue mean an open end, so no end date is sent.
            if (promotion.InfoValidTo != DateTime.MinValue
                && promotion.InfoValidTo != DateTime.MaxValue)
                DateUtil = promotion.InfoValidTo;
            Url = promotion.Url;
            ImageUrl = promotion.ImageUrl;
            IdImage = promotion.IdImage;
        }
    }

    public class ReservationApi
    {
        public string Id;

        public int Status;

        public string CustomerName;

        public Address BillingAddress;

        public Address ShippingAddress;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DeliveryOption ShippingMode;

        public string ShippingText;

        public decimal ShippingFee;

        public decimal Tax1;

        public decimal Tax2;

        public decimal Total;

        public List<ReservationApiLine> Lines;

        public List<NoteAndDate> Notes;

        public ReservationApi(InternetOrder reservation)
        {
            Id = reservation.IdStr;
            Status = (int)reservation.Status;
            CustomerName = reservation.Customer.Name;
            BillingAddress = reservation.GetBillingAddress();
            // Shipping address is filled only for shipped orders; otherwise null.
            if (reservation.IsShipping)
                ShippingAddress = reservation.GetEffectiveShippingAddress();
            ShippingMode = reservation.Delivery;
            ShippingText = reservation.ShippingText;
            ShippingFee = reservation.ShippingCost;
            Tax1 = reservation.Tax1;
            Tax2 = reservation.Tax2;
            Total = reservation.Total;

            if(reservation.Lines != null)
            {
                Lines = new List<ReservationApiLine>();
                foreach(var line in reservation.Lines)
                {
                    Lines.Add(new ReservationApiLine(line));
                }
            }

            if(reservation.MessagesOrNotes != null)
            {
                Notes = new List<NoteAndDate>();
                foreach(var note in reservation.MessagesOrNotes)
                {
                    Notes.Add(new NoteAndDate(note));
                }
            }
        }

        public class ReservationApiLine
        {
            public string Title;

            public decimal Quantity;
            
            public decimal UnitPrice;

            public decimal UnitDiscount;

            public decimal SubTotal;

            public ReservationApiLine(OrderLine line)
            {
                Title = line.GetTitle(null);
                Quantity = line.Quantity;
                UnitPrice = line.UnitPrice;
                // Discount is stored per line; divided by quantity for a per-unit value, with
                // SafeDivision covering a zero quantity.
                UnitDiscount = Util.SafeDivision(line.Discount, Quantity);
                SubTotal = line.SubTotal;
            }
        }

        public class NoteAndDate
        {
            public DateTime Date;

            public string Employee;

            public string Note;

            public bool IsCustomer;
            public NoteAndDate(MessageOrNote note)
            {
                Date = note.Date;
                Note = note.Text;
                Employee = note.Employee;
                IsCustomer = note.IsCustomer;
            }
        }
    }

    [DataContract]
    public class Status
    {
        [DataMember]
        public bool IsLogged;

        [DataMember(EmitDefaultValue = false)]
        public string Name;

        [DataMember]
        public int NbItems;

        [DataMember]
        public decimal ItemsTotal;

        [DataMember]
        public int NbWishList;

        [DataMember(EmitDefaultValue = false)]
        public string Email;

        public Status()
        {
        }

        /// <summary>
        /// Without a session every count stays zero and IsLogged false; anonymous visitors still
        /// get cart totals. CurrentOrder is read without a null check.
        /// </summary>
        public Status(bool init)
        {
            if (!init) return;

            if (HttpContext.Current?.Session != null)
            {
                var customer = SessionVariable.CurrentCustomer;
                if(customer != null)
                {
                    Name = customer.Name;
                    Email = customer.Email;
                    IsLogged = true;
                }

                var order = SessionVariable.CurrentOrder;
                NbItems = order.NbItems;
                ItemsTotal = order.SubTotalItem;

                NbWishList = SessionVariable.CurrentWishlist?.Count ?? 0;
            }
        }

        
    }

    public class SupplierLoginSession
    {
        public string Email { get; set; }

        public bool IsAutenticated { get; set; }

        public Category Supplier { get; set; }

        /// <summary>
        /// Access is given if the supplier is the product's brand, one of the brand's distributors,
        /// or among its supplier categories; no supplier means no access.
        /// </summary>
        public bool HasAccessTo(Product product)
        {
            if (Supplier == null) return false;

            var brand = product.CategoryBrand;
            if (brand != null && (brand.Id == Supplier.Id || (brand.IdDistributors != null && brand.IdDistributors.Contains(Supplier.Id))))
                return true;
            else if (product.IdCategorySuppliers != null && product.IdCategorySuppliers.Contains(Supplier.Id)) 
                return true;
            else
                return false;
        }
    }

    public class WishlistInformation
    {
        public int NbItems;

        public string LastProductAddedTitle = null;

        public string LastProductAddedImage = null;

        public decimal LastProductAddedPrice = 0;

        public List<int> Products;

        public WishlistInformation(Product pro = null)
        {
            if (SessionVariable.CurrentWishlist != null)
            {
                Products = SessionVariable.CurrentWishlist.Keys.ToList();

                // An empty wishlist is reported like no wishlist: Products null, NbItems zero and
                // no last-item details.
                if (Products.Count == 0)
                {
                    Products = null;
                    return;
                }

                NbItems = Products?.Count ?? 0;

                if (pro != null)
                {
                    LastProductAddedImage = pro.PictureUrl;
                    LastProductAddedTitle = pro.TitleWeb;
                    LastProductAddedPrice = pro.Price;
                }
            }
        }
    }
}
