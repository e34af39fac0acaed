using Oblelor;
using Oblelor.Models;
using Pos.Shared.Rpc;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace Pos.Shared {
    [DataContract]
    public partial class Product : INotifyPropertyChanged, IProduct, IProtoBufSerializable, ISerialized, IType, IStandardObject, IFormattable {
        public const string GiftCardCode = "CertificatCadeau";
        public const string SecurityDepositCode = "DepotSecurite";
        public const string NoteCode = "Note";
        public const string TemplateProductPrefix = "T";
        public const int NotTaxIfMoreThan = 6;
        public const int ShippingFree = -1;
        public const int ShippingCannotBeShipped = -2;
        public const int InventoryDecimalPrecision = 3;
        public const string PhotoNa = "/images/pos/photoNA.png";
        public const string CurrencyTag = "<span class=cur>CAD</span>";
        public const string SqlTableName = "Products";
        public const int CodeMaxLength = 100;
        public const string ImageFolderName = "i";
        const string CacheProductNew = "CacheNewProduct";
        const string CachePrefix = "Product";

        static Product _securityDeposit;
        static ConcurrentDictionary<int, Product> _AllWebSiteDictionary;
        public static Dictionary<string, HashSet<int>> IndexProductByKey;
        static readonly object CacheProductWebSite = new object();

        readonly object _syncCaching = new object();
        HashSet<int> _idCategoriesComplete;
        HashSet<int> _idCategoriesPrincipalComplete;
        HashSet<int> _idCategoryDefaultComplete;
        List<string> _barcodeParsed;

        [DataMember(Order = 7, Name = "BarCodes")] string _barcodes;
        [DataMember(Order = 8, Name = "TitleFr")] string _titleFr;
        [DataMember(Order = 9, Name = "TitleEn")] string _titleEn;
        [DataMember(Order = 6, Name = "Code")] string _code;
        [DataMember(Order = 89, Name = "CodeSupplier")] string _codeSupplier;
        string _descriptionFr;
        string _descriptionEn;
        [DataMember(Order = 37, Name = "NoteInternal")] string _noteInternal;
        string _noteScreen;
        string _notePrint;
        [DataMember(Order = 31, Name = "Price")] public decimal _price;
        [DataMember(Order = 33, Name = "TaxCode")] char _taxCode;
        [DataMember(Order = 59, Name = "IdRef")] int _idReference;
        [DataMember(Order = 24, Name = "IdBrand")] int _idCategoryBrand;
        [DataMember(Order = 30, Name = "IdCategories")] HashSet<int> _idCategories;
        [DataMember(Order = 91, Name = "Supplier")] public int _idCategorySupplier;
        [DataMember(Order = 111, Name = "Suppliers")] HashSet<int> _idCategorySuppliers;
        [DataMember(Order = 82)] bool _isNotTangible;
        [DataMember(Order = 93)] ProductStatus _status;

        public char BarCodeVariablePriceSpecialCharacter {
            get {
                if (Settings.DisableBarcorePriceWildcard) {
                    return '¤';
                }
                return _BarCodeVariablePriceSpecialCharacter;
            }
        }

        public Product() : this(null) {
        }

        public Product(IDatabase database) {
            Db = database ?? GlobalDb.DefaultNotNull;
        }

        public Product(bool init, IDatabase database = null) : this(database) {
            if (init) {
                IdCategories = new HashSet<int>();
                Status = ProductStatus.Active;
                TaxCode = Settings.TaxCodeDefault;
                Type = ProductType.InventoryProduct;
                NotDisplayWebSite = Settings.NotDisplayWebSiteDefault;
                HideIfOutOfStock = Settings.ProductDefaultHideIfOutOfStock;
                CannotBePreOrder = !Settings.ProductDefaultCanBePreOrder;
                if (Settings.ProductNoReOrderByDefault) {
                    Status = ProductStatus.Liquidation;
                }
            }
        }

        public IDatabase Db { get; set; }
        public ISettings Settings { get { return Db.Settings; } }

        [Obsolete("Use the status property. Legacy wait everyone is version 9")]
        [DataMember(Order = 54)]
        private bool _SpecialOrderOnly { get; set; }

        [Obsolete("use the status property. Legacy wait everyone is version 9")]
        [DataMember(Order = 52)]
        private bool _NoReorder { get; set; }

        [DataMember(Order = 4), JsonIgnore] public bool IsDeleted { get; set; }
        [DataMember(Order = 5)] public int Id { get; set; }

        [DataMember(Order = 10)]
        public string DescriptionFr {
            get { return _descriptionFr; }
            set {
                if (value == _descriptionFr) {
                    return;
                }
                _descriptionFr = Util.Intern(value);
                OnPropertyChanged("DescriptionFr");
            }
        }

        [DataMember(Order = 11)]
        public string DescriptionEn {
            get { return _descriptionEn; }
            set {
                if (value == _descriptionEn) {
                    return;
                }
                _descriptionEn = Util.Intern(value);
                OnPropertyChanged("DescriptionEn");
            }
        }

        [DataMember(Order = 12), JsonIgnore] bool _active;
        [DataMember(Order = 13)] public DateTime DateCreated;
        [DataMember(Order = 14)] public DateTime DateModified { get; set; }
        [DataMember(Order = 15)] public DateTime DateSales { get; set; }

        public ProductType Type { get; set; }

        [DataMember(Order = 17)]
        public int TypeInt {
            get {
                return (int)Type;
            }
            set {
                Type = (ProductType)value;
            }
        }

        [DataMember(Order = 18)] public bool NotDisplayAsNew { get; set; }
        [DataMember(Order = 19)] public DateTime DateAvailableAt { get; set; }
        [DataMember(Order = 87)] public int ExpirationReminder { get; set; }

        [DataMember(Order = 40)] public int PictureId { get; set; }
        [DataMember(Order = 107)] public int IdPictureMatrix { get; set; }
        [DataMember(Order = 41), JsonIgnore] public int PictureVersion { get; set; }
        /// <summary>
        /// primary picture is in the PictureId field
        /// </summary>
        [DataMember(Order = 42)] public List<int> PicturesSecondary { get; set; }

        [DataMember(Order = 22)] public string Keywords { get; set; }
        [DataMember(Order = 25)] public int IdCategoryDefault { get; set; }

        [DataMember(Order = 26)] public decimal ShippingCost { get; set; }
        [DataMember(Order = 99)] public decimal PerItemShippingCost { get; set; }

        [DataMember(Order = 28)] public decimal CostMaterial { get; set; }
        [DataMember(Order = 27)] public decimal CostTransport { get; set; }
        [DataMember(Order = 29)] public decimal CostLabor { get; set; }
        [DataMember(Order = 105)] public decimal CostCustoms { get; set; }
        [DataMember(Order = 106)] public decimal CostBuild { get; set; }

        [DataMember(Order = 85)] public decimal PriceLiquidation { get; set; }
        [DataMember(Order = 32)] public decimal MinCost { get; set; }

        [DataMember(Order = 34)] public bool NoDiscount { get; set; }
        [DataMember(Order = 35)] public bool NotDisplayWebSite { get; set; }
        [DataMember(Order = 36)] public bool NoPoints { get; set; }
        [DataMember(Order = 129)] public bool NoFreeShipping { get; set; }

        [DataMember(Order = 38)]
        public string NoteScreen {
            get { return _noteScreen; }
            set {
                _noteScreen = Util.Intern(value);
            }
        }

        [DataMember(Order = 39)]
        public string NotePrint {
            get { return _notePrint; }
            set {
                _notePrint = Util.Intern(value);
            }
        }

        public const int ReferenceVolume = 1000;

        private IdAttributValue _combineUrl;
        private bool _isEventsSuspended;

        [DataMember(Order = 44)] public bool HideIfOutOfStock { get; set; }
        [DataMember(Order = 45)] public bool IsCreation { get; set; }
        [DataMember(Order = 51), JsonIgnore] public DateTime DateReStocked { get; set; }
        [DataMember(Order = 53), JsonIgnore] public DateTime DateFirstVisibleWeb { get; set; }
        [DataMember(Order = 55), JsonIgnore] public DateTime DateProductStar { get; set; }

        [DataMember(Order = 58)] public double Weight { get; set; }
        /// <summary>
        /// YouTube Link
        /// </summary>
        [DataMember(Order = 60)] public List<Video> Videos { get; set; }

        [DataMember(Order = 75)] public bool SecurityDepositRequired { get; set; }

        [DataMember(Order = 77)] public int ReInventoryIdProduct { get; set; }
        /// <summary>
        /// Normalized volume ratio when both volumes are set. Otherwise a fraction is turned into
        /// its inverse. Example: 0.25 gives 4.
        /// </summary>
        public decimal ReInventoryQtyNormalized {
            get {
                var productFor = DatabaseInterface.LoadProduct(ReInventoryIdProduct);
                if (productFor == null) {
                    return 0;
                }
                if (productFor.Volume > 0 && Volume > 0) {
                    return Math.Round(VolumeNormalized / productFor.VolumeNormalized, InventoryDecimalPrecision);
                } else if (ReInventoryQty > 0 && ReInventoryQty < 1) {
                    return 1 / ReInventoryQty;
                } else {
                    return ReInventoryQty;
                }
            }
        }

        [DataMember(Order = 146)] public bool AllowNegativeInventory { get; set; }

        [DataMember(Order = 88), Obsolete] public HashSet<int> ComplementaryProducts { get; set; }

        public bool IsCombine { get; set; }
        /// <summary>
        /// for combine product
        /// </summary>
        public decimal PriceMax { get; set; }
        [DataMember(Order = 50)] public ConcurrentDictionary<int, ProductInventory> Inventories { get; set; }

        [DataMember(Order = 94)] public bool IsRecycle { get; set; }
        [DataMember(Order = 95)] public bool CountByEnumeration { get; set; }

        public decimal BulkConversionNotNull {
            get {
                return BulkConversion == 0 ? 1 : BulkConversion;
            }
        }

        [DataMember(Order = 118)] public decimal ProfitPercentage { get; set; }

        [DataMember(Order = 130)] public bool ToBeExported { get; set; }
        [DataMember(Order = 136)] public bool NoCostWarning { get; set; }
        [DataMember(Order = 137)] public VisibilityByStore VisibilityByStore { get; set; }
        [DataMember(Order = 140)] public VisibilityByGroup VisibilityByGroup { get; set; }
        [DataMember(Order = 138)] public bool AllowFraction { get; set; }
        [DataMember(Order = 141)] public bool IsSeparateLine { get; set; }

        [DataMember(Order = 142)] public bool IsNegativePrice { get; set; }
        public bool CanBeCreation {
            get {
                return !string.IsNullOrWhiteSpace(Title) && Price > 0 && SubItems != null && (SubItems.Values.Count > 1 || SubItems.Values.Sum() != 0);
            }
        }

        [DataMember(Order = 144)] public SortedSet<int> Specifications { get; set; }

        public bool AllowFractionEffective {
            get {
                return AllowFraction || SaleByWeight;
            }
        }
        public int Taxonomy {
            get {
                var cat = Db.Categories.Get(IdCategoryDefault);
                if (cat != null) {
                    return cat.Taxonomy;
                }
                return 0;
            }
        }
        public string NoteScreenWithCats {
            get {
                var notes = new List<string>();
                if (!string.IsNullOrWhiteSpace(NoteScreen)) {
                    notes.Add(NoteScreen);
                }

                foreach (int idCat in IdCategoriesComplete) {
                    var cat = Db.Categories.Get(idCat);
                    if (cat != null && !string.IsNullOrWhiteSpace(cat.NoteScreen.Text)) {
                        notes.Add(cat.NoteScreen.Text + " (" + cat.Title + ")");
                    }
                }

                return string.Join(Environment.NewLine, notes);
            }
        }
        public string NotePrintWithCats {
            get {
                var notes = new List<string>();
                if (!string.IsNullOrWhiteSpace(NotePrint)) {
                    notes.Add(NotePrint);
                }

                foreach (int idCat in IdCategoriesComplete) {
                    var cat = Db.Categories.Get(idCat);
                    if (cat != null && !string.IsNullOrWhiteSpace(cat.NotePrint.Text)) {
                        notes.Add(cat.NotePrint.Text);
                    }
                }

                return string.Join(Environment.NewLine, notes);
            }
        }

        public bool CanBeShipped {
            get {
                return !CannotBeShipped;
            }
        }

        /// <summary>
        /// Do not take into account user group manually disabled
        /// </summary>
        public bool CanHaveRebate {
            get {
                if (NoDiscount) {
                    return false;
                }
                return !IdCategoriesComplete.Any(id => Db.Categories.Get(id)?.NoRebate == true);
            }
        }

        /// <summary>
        /// Do not take into account user group manually disabled
        /// </summary>
        public bool CannotHaveRebate {
            get {
                return !CanHaveRebate;
            }
        }

        public bool IsPriceDefined {
            get {
                return Price != 0m;
            }
        }

        public ReadOnlyCollection<int> Pictures {
            get {
                List<int> photoList = new List<int>();
                if (PictureId != 0) {
                    photoList.Add(PictureId);
                }
                if (PicturesSecondary != null) {
                    photoList.AddRange(PicturesSecondary);
                }
                if (AttributeValues != null) {
                    foreach (var attribAndValue in AttributeValues) {
                        Attribut attrib = Db.Attributs.Cache(attribAndValue.Key);
                        if (attrib != null && !attrib.IsImageAddedToProductExcluded) {
                            foreach (ushort value in attribAndValue.Value) {
                                int? idImage = attrib.GetValue(value)?.IdImage;
                                if (idImage.HasValue && idImage.Value != 0) {
                                    if (attrib.IsMatrix) {
                                        photoList.Insert(0, idImage.Value);
                                    } else {
                                        photoList.Add(idImage.Value);
                                    }
                                }
                            }
                        }
                    }
                }
                return photoList.AsReadOnly();
            }
        }

        public bool HasPicture {
            get {
                return PictureId != 0;
            }
        }

        public bool HasVideo {
            get {
                return Videos != null && Videos.Count != 0;
            }
        }

        public DateTime AvailableAt {
            get {
                // A date more than one month past is treated as unset.
                if (DateAvailableAt == DateTime.MinValue || DateAvailableAt.AddMonths(1) < DateTime.Now) {
                    return DateTime.MinValue;
                }
                return DateAvailableAt;
            }
        }

        public bool Active {
            get {
                return _status != ProductStatus.Inactive;
            }
        }

        public string GroupByKey {
            get {
                return _GroupByKeyVisible(false);
            }
        }

        public string GroupByKeyOnline {
            get {
                return _GroupByKeyVisible(true) ?? Id.ToString();
            }
        }

        /// <summary>
        /// returns null if not visible
        /// </summary>
        private string _GroupByKeyVisible(bool excludingGrouping) {
            // Settings is read before the null check, so the check does not protect the first
            // read.
            var groupBy = Settings.GroupBy;
            if (Settings != null) {
                groupBy = Settings.GroupBy;
            }
            if ((!Active && !Settings.GroupInactifProduct) || Type == ProductType.Event || groupBy == GroupProductBy.Single) {
                return null;
            }

            if (!IsCombine && string.IsNullOrWhiteSpace(TitleExtra) && string.IsNullOrWhiteSpace(TitleBulk)) {
                return null;
            }
            string groupByKey;
            if (groupBy == GroupProductBy.Code) {
                if (string.IsNullOrWhiteSpace(Code)) {
                    return null;
                }
                groupByKey = Util.CleanString(Code);
            } else {
                groupByKey = ComputeGroupByKeyTitle();
            }

            if (Settings.GroupByIncludeBrand && IdCategoryBrand != 0) {
                groupByKey = Util.CleanString(CategoryBrandStr) + "-" + groupByKey;
            }

            if (excludingGrouping) {
                if (AttributeValues != null) {
                    foreach (var attribAndValue in AttributeValues) {
                        var attrib = Db.Attributs.Cache(attribAndValue.Key);
                        if (attrib != null && attrib.ExcludeGrouping) {
                            groupByKey += string.Format("_{0}_{1}", attribAndValue.Key, string.Join(".", attribAndValue.Value));
                        }
                    }
                }
            }

            return groupByKey;
        }

        public string ComputeGroupByKeyTitle() {
            var groupByKey = (Util.CleanString(GetTitleNoExtra("fr")) ?? "").ToLowerInvariant();
            if (Volume != 0) {
                if (AttributeValues != null) {
                    foreach (var attribAndValue in AttributeValues) {
                        var attrib = Db.Attributs.Cache(attribAndValue.Key);
                        if (attrib != null && attrib.IsMatrix && !attrib.ExcludeGrouping && !attrib.IsYesOrNo) {
                            groupByKey += string.Format("_{0}_{1}", attribAndValue.Key, string.Join(".", attribAndValue.Value));
                        }
                    }
                }
            }

            return groupByKey;
        }

        public string GroupByKeyOrId {
            get {
                return GroupByKey ?? Id.ToString();
            }
        }

        public string GroupByKeyOrTitle {
            get {
                return GroupByKey ?? Title;
            }
        }

        [DataMember(Order = 86)] DateTime? _expirationDate;
        public DateTime? ExpirationDate {
            get {
                if (_expirationDate == null || _expirationDate == DateTime.MinValue) {
                    _expirationDate = null;
                }
                var forStore = GetInventoryForStore(Settings.IdStore).ExpirationDate;
                if (forStore == null) {
                    return _expirationDate;
                }
                if (forStore == null || forStore == DateTime.MinValue) {
                    forStore = null;
                    return forStore;
                }
                return forStore.Value;
            }
            set {
                _expirationDate = value;
            }
        }
        public DateTime? ExpirationDateNoFallBack {
            get {
                return _expirationDate;
            }
        }

        public bool GetNoReorderForStore(int idStore) {
            if (Status == ProductStatus.Liquidation || Status == ProductStatus.Inactive) {
                return true;
            }
            return GetInventoryForStore(idStore).NoReOrder;
        }

        public List<string> BarcodesParsed {
            get {
                lock (_syncCaching) {
                    if (_barcodeParsed == null) {
                        // Barcodes are split on both commas and spaces, so a space inside a
                        // barcode also separates it.
                        var barcodes = _barcodes?.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        _barcodeParsed = new List<string>();
                        if (barcodes != null) {
                            _barcodeParsed.AddRange(barcodes);
                        }
                    }
                    return _barcodeParsed;
                }
            }
        }

        public string BarCode {
            get {
                //use the  longest barcode
                return BarcodesParsed.OrderByDescending(b => b.Length).FirstOrDefault();
            }
        }

        /// <summary>
        /// Add a barcode, and flush the barcodesParsed in memory cache
        /// </summary>
        /// <param name="barcode"></param>
        public void BarcodeAdd(string barcode) {
            if (string.IsNullOrWhiteSpace(barcode)) {
                return;
            }
            if (BarcodesParsed.Contains(barcode)) {
                return;
            }

            if (string.IsNullOrWhiteSpace(Barcodes)) {
                Barcodes = barcode;
            } else {
                Barcodes = Barcodes + "," + barcode;
            }
            lock (_syncCaching) {
                _barcodeParsed = null;
            }
        }

        public string IdPadded {
            get { return Id.ToString().PadLeft(6, '0'); }
        }

        public string BarCodeOrId {
            get {
                if (string.IsNullOrEmpty(BarCode)) {
                    return IdPadded;
                } else {
                    return BarCode;
                }
            }
        }

        public List<string> BarCodesOrId {
            get {
                if (string.IsNullOrEmpty(BarCode)) {
                    return new List<string>() { IdPadded };
                } else {
                    return BarcodesParsed;
                }
            }
        }

        public bool IsBarcodePrefix {
            get {
                if (BarCode == null) {
                    return false;
                }
                return BarCode.EndsWith(BarCodeVariablePriceSpecialCharacter.ToString());
            }
        }

        public bool IsSeparateLineEffective {
            get {
                return IsSeparateLine || SaleByWeight || IsBarcodePrefix || Specifications != null;
            }
        }

        public IEnumerable<string> BarCodesPrefix {
            get {
                return BarcodesParsed.Select(b => b.TrimEnd(BarCodeVariablePriceSpecialCharacter));
            }
        }

        public bool StickerPrintRequiredUserInput {
            get {
                return IsBarcodePrefix;
            }
        }

        const char _BarCodeVariablePriceSpecialCharacter = '*';
        HashSet<string> _keywordsTitleExtra;
        HashSet<string> _keywordsTitleCode;
        HashSet<string> _keywordsCategoryBrand;
        HashSet<string> _keywordsDescription;

        public char TaxCodeNotNull {
            get {
                return TaxCode == 0 ? Transaction.DefautTax : TaxCode;
            }
        }

        public Dictionary<object, string> PhotosInheritedTooltip {
            get {
                Dictionary<object, string> lookup = new Dictionary<object, string>();
                foreach (int idParents in IdCategoriesComplete) {
                    var category = Db.Categories.Get(idParents);
                    if (category != null) {
                        foreach (int pic in category.Pictures) {
                            if (!lookup.ContainsKey(pic)) {
                                lookup.Add(pic, category.GetTitleFull());
                            }
                        }
                    }
                }
                return lookup;
            }
        }

        public Dictionary<object, string> VideosInheritedTooltip {
            get {
                Dictionary<object, string> lookup = new Dictionary<object, string>();
                foreach (int idParents in IdCategoriesComplete) {
                    var category = Db.Categories.Get(idParents);
                    if (category?.Videos != null) {
                        foreach (Video video in category.Videos) {
                            if (!lookup.ContainsKey(video)) {
                                lookup.Add(video, category.GetTitleFull());
                            }
                        }
                    }
                }
                return lookup;
            }
        }

        public IEnumerable<Video> VideosNotNull => Videos ?? Enumerable.Empty<Video>();

        /// <summary>
        /// Parent cats
        /// </summary>
        public IEnumerable<Video> VideosIncludingCategories {
            get {
                var videos = new List<Video>();
                if (Videos != null) {
                    videos.AddRange(Videos);
                }
                //no distinct or comparator because several category might have the same video an it would hide the videos here.
                videos.AddRange(VideosInherited);
                return videos;
            }
        }

        private bool IsLiquidation {
            get {
                if (Status == ProductStatus.Liquidation) {
                    return true;
                }

                if (PriceLiquidation > decimal.Zero && PriceLiquidation != Price) {
                    var promotionLiquidation = Promotion.Liquidation;
                    return promotionLiquidation?.IsLiquidation ?? false;
                }

                return false;
            }
        }

        public bool CanBeReorder {
            get {
                if (Type == ProductType.InventoryProduct && Status == ProductStatus.Active) {
                    return true;
                } else if (Status == ProductStatus.SpecialOrder) {
                    return true;
                } else if (Status == ProductStatus.NotForSale) {
                    return true;
                }
                return false;
            }
        }

        public bool CanBeStarProduct {
            get {
                return IsPreOrder || !Settings.PreventAddToCartIfOutOfStock || IsInStock(null);
            }
        }

        public bool IsFavorite {
            get {
                return DateProductStar != DateTime.MinValue && CanBeStarProduct;
            }
        }
        public bool IsPreOrder {
            get {
                return IsAvailableInFuture && DateSales == DateTime.MinValue;
            }
        }
        public bool IsSoonAvailable {
            get {
                return IsAvailableInFuture && DateSales != DateTime.MinValue;
            }
        }
        public bool IsPreOrderOrSoonAvailable {
            get {
                return IsPreOrder || IsSoonAvailable;
            }
        }
        bool IsAvailableInFuture {
            get {
                if (Type == ProductType.InventoryProduct) {
                    if (AvailableAt > DateTime.Now.AddMonths(-1)) {
                        // and not already in stock
                        if (!IsInStock(null)) {
                            return !CannotBePreOrder;
                        }
                    }
                }
                return false;
            }
        }

        public Category CategoryBrand {
            get {
                if (IdCategoryBrand == 0) {
                    return null;
                }
                return Db.Categories.Get(IdCategoryBrand);
            }
        }

        public string CategoryBrandVisible {
            get {
                var brand = CategoryBrand;
                if (brand == null || !brand.Active) {
                    return null;
                }
                return brand.Title;
            }
        }

        public int IdCategoryRoot {
            get {
                if (IdCategoryDefault == 0) {
                    return 0;
                }
                var cat = Db.Categories.Get(IdCategoryDefault);
                while (cat != null) {
                    if (cat.IdParent == 1 || cat.IdParent == 0) {
                        return cat.Id;
                    }
                    cat = Db.Categories.Get(cat.IdParent);
                }
                return 0;
            }
        }

        [JsonProperty(PropertyName = "Brand")]
        public string CategoryBrandStr {
            get {
                return CategoryBrand?.Title;
            }
        }

        [JsonProperty()]
        public string CategoryStr {
            get {
                if (IdCategoryDefault == 0) {
                    return null;
                }
                return Db.Categories.Get(IdCategoryDefault)?.GetTitleFull();
            }
        }

        public string TitleWithBrand {
            get {
                return GetTitleWithBrand(Translation.Lang);
            }
        }

        string GetTitleWithBrand(string lang) {
            return GetBrand(lang) + GetTitle(lang);
        }

        public string GetBrand(string lang = null) {
            if (string.IsNullOrWhiteSpace(lang)) {
                lang = Translation.Lang;
            }
            var brand = this.CategoryBrand;
            if (brand != null && brand.Active) {
                if (!brand.ExcludeDescription) {
                    string brandTitle = brand.GetTitle(lang);
                    if (!string.IsNullOrWhiteSpace(brandTitle)) {
                        return brandTitle + " - ";
                    }
                }
            }
            return null;
        }

        public string GetTitleNoExtra(string preferedLang = null) {
            if (string.IsNullOrWhiteSpace(preferedLang)) {
                preferedLang = Translation.Lang;
            }
            if (preferedLang == "fr") {
                return string.IsNullOrWhiteSpace(TitleFr) ? TitleEn : TitleFr;
            } else {
                return string.IsNullOrWhiteSpace(TitleEn) ? TitleFr : TitleEn;
            }
        }

        string GetTitle(string preferedLang) {
            return GetTitleNoExtra(preferedLang) + GetTitleExtra(preferedLang) + TitleBulkSpace;
        }

        public string TitleNoDefaultAttrib {
            get {
                return GetTitleNoExtra() + ComputeTitleExtra(Culture.Lang, true) + TitleBulkSpace;
            }
        }

        [JsonProperty()]
        public string TitleExtra {
            get {
                return GetTitleExtra(Culture.Lang);
            }
        }

        public string TitleBulkSpace {
            get {
                string bulk = TitleBulk;
                if (string.IsNullOrWhiteSpace(bulk)) {
                    return null;
                }
                return " " + bulk;
            }
        }

        public string TitleBulk {
            get {
                if (IsCombine) {
                    return null;
                }
                if (IsBulkReference) {
                    var normalizedUnit = "/" + Unit.ToText();
                    if (Unit != BulkUnit.Item) {
                        normalizedUnit += " VRAC";
                    }
                    return normalizedUnit;
                } else if (Volume != 0) {
                    if (Unit == BulkUnit.None) {
                        return Volume.ToString();
                    }
                    return $"{Volume}{Unit.ToText()}";
                }

                return null;
            }
        }

        string _titleExtraCachingFr, _titleExtraCachingEn;
        int _titleExtraCachingAttributeVersion;

        public string GetTitleExtra(string lang) {
            if (string.IsNullOrWhiteSpace(lang)) {
                lang = Culture.Lang;
            }
            lock (_syncCaching) {
                var attributsVersion = DatabaseInterface.AttributsVersion;
                if (_titleExtraCachingAttributeVersion != attributsVersion) {
                    _titleExtraCachingFr = _titleExtraCachingEn = null;
                    _titleExtraCachingAttributeVersion = attributsVersion;
                }
                var cache = lang == "fr" ? _titleExtraCachingFr : _titleExtraCachingEn;
                // The cache holds an empty string for "no extra" and is dropped whenever the
                // global attribute version changes.
                if (cache != null) {
                    if (cache.Length == 0) {
                        return null;
                    }
                    return cache;
                }
                cache = string.Intern(ComputeTitleExtra(lang));

                if (lang == "en") {
                    _titleExtraCachingEn = cache;
                } else {
                    _titleExtraCachingFr = cache;
                }
                if (cache.Length == 0) {
                    return null;
                }
                return cache;
            }
        }

        string ComputeTitleExtra(string lang, bool excludeDefaultAttrib = false) {
            var sbExtra = new StringBuilder();
            HashSet<int> idDefaultAttrib = new HashSet<int>();
            if (excludeDefaultAttrib) {
                idDefaultAttrib.Add(Settings.SortingDefaultAttrib);
                idDefaultAttrib.Add(Settings.SortingDefaultAttrib2);
                idDefaultAttrib.Add(Settings.SortingDefaultAttrib3);
            }
            foreach (var attributAndValue in AttribsValuesComplete()) {
                if (!idDefaultAttrib.Contains(attributAndValue.Key)) {
                    Attribut attrib = Db.Attributs.Cache(attributAndValue.Key);
                    if (IsCombine) {
                        if (attrib != null && attrib.IsMatrix && attrib.ExcludeGrouping && attributAndValue.Value.Count <= 1) {
                            sbExtra.Append(' ');
                            sbExtra.Append(attrib.GetValueStr(attributAndValue.Value, lang));
                        }
                    } else {
                        if (attrib != null && attrib.AddToDescription && !attrib.IsYesOrNo) {
                            sbExtra.Append(' ');
                            sbExtra.Append(attrib.GetValueStr(attributAndValue.Value, lang));
                        }
                    }
                }
            }
            if (Type == ProductType.Event && AvailableAt != DateTime.MinValue) {
                sbExtra.Append(" [" + Translation.ToString(AvailableAt, lang) + "]");
            }

            // Any extra longer than 150 characters is discarded entirely.
            if (sbExtra.Length > 150) {
                sbExtra.Clear();
            }

            return sbExtra.ToString();
        }

        /// <summary>
        /// Product title with not extra attribut but check setting for brand and product code if printProductCodeEnd
        /// </summary>
        public string GetTitleFull(string lang = null) {
            var settings = Settings;
            StringBuilder sb = new StringBuilder();
            if (settings.PrintProductCode && !settings.PrintProductCodeEnd && !string.IsNullOrWhiteSpace(Code)) {
                sb.Append(Code);
                sb.Append(" ");
            }

            if (settings.PrintBrand) {
                sb.Append(GetTitleWithBrand(lang));
            } else {
                sb.Append(GetTitle(lang));
            }

            if (settings.PrintProductCode && settings.PrintProductCodeEnd && !string.IsNullOrWhiteSpace(Code)) {
                sb.Append(" ");
                sb.Append(Code);
            }

            return sb.ToString();
        }

        public string GetTitle(DisplayTitleFormat format, decimal? specifyPrice = null, string lang = null) {
            string title = null;
            bool codeFirst = false, codeEnd = false;

            switch (format) {
                case DisplayTitleFormat.NoBrandNoCode: {
                        title = GetTitle(lang);
                        break;
                    }
                case DisplayTitleFormat.WithBrandNoCode: {
                        title = GetTitleWithBrand(lang);
                        break;
                    }
                case DisplayTitleFormat.WithBrandCodeEnd: {
                        title = GetTitleWithBrand(lang);
                        codeEnd = true;
                        break;
                    }
                case DisplayTitleFormat.NoBrandCodeEnd: {
                        title = GetTitle(lang);
                        codeEnd = true;
                        break;
                    }
                case DisplayTitleFormat.NoBrandCodeFirst: {
                        title = GetTitle(lang);
                        codeFirst = true;
                        break;
                    }
                case DisplayTitleFormat.WithBrandCodeFirst: {
                        title = GetTitleWithBrand(lang);
                        codeFirst = true;
                        break;
                    }
                case DisplayTitleFormat.CodeOnly: {
                        title = Code;
                        break;
                    }
                case DisplayTitleFormat.BrandWithId: {
                        var categoryBrand = this.CategoryBrand;
                        if (categoryBrand != null && !categoryBrand.ExcludeDescription) {
                            title = categoryBrand.GetTitle(lang);
                        }
                        if (string.IsNullOrWhiteSpace(title)) {
                            title = GetTitle(lang);
                        }
                        if (Id != 0) {
                            title = title + " " + Id;
                        }

                        break;
                    }
                case DisplayTitleFormat.Liquidation: {
                        if (PriceLiquidation != 0) {
                            title = PriceLiquidation.ToString("c");
                        }
                        break;
                    }
                case DisplayTitleFormat.IdCategory: {
                        return CategoryStr;
                    }
                case DisplayTitleFormat.MainBarcode: {
                        return BarcodeWithPrice(specifyPrice);
                    }
                case DisplayTitleFormat.TaxDescription: {
                        return DatabaseInterface.GetTaxe(TaxCodeNotNull).Print;
                    }
            }
            if ((codeFirst || codeEnd) && !string.IsNullOrWhiteSpace(Code)) {
                if (codeEnd) {
                    title = string.Format("{1} {0}", Code, title);
                } else {
                    title = Code + " " + title;
                }
            }

            return title ?? string.Empty;
        }

        public string GetPictureUrl(int size) {
            return GetUrlPicture(PictureId, Title, size);
        }

        public static string GetUrlPicture(int idPicture, string title, int size = 0) {
            if (idPicture == 0) {
                return null;
            }
            return PhotoExt.GetPictureUrl(GlobalSettings.DefaultNotNull, idPicture, title, false, size, default(ImageExtension));
        }

        public bool IsExpired {
            get {
                if (ExpirationDate.HasValue) {
                    return ExpirationDate < DateTime.Today;
                }
                return false;
            }
        }

        public bool IsExpiringSoon {
            get {
                if (IsExpired) {
                    return false;
                }
                if (ExpirationDate.HasValue) {
                    return ExpirationDate.Value.AddDays(-ExpirationReminder) < DateTime.Today;
                }
                return false;
            }
        }

        /// <summary>
        /// Compute the keyword property that is used for search engine
        /// </summary>
        public void ComputeKeywords() {
            lock (_syncCaching) {
                if (_keywordsTitleExtra == null) {
                    _keywordsTitleExtra = new HashSet<string>();
                    Index.AddToHashString(GetTitleExtra("fr"), _keywordsTitleExtra);
                    Index.AddToHashString(GetTitleExtra("en"), _keywordsTitleExtra);
                    if (Volume > 0) {
                        Index.AddToHashString(TitleBulk, _keywordsTitleExtra);
                        Index.AddToHashString(Volume.ToString(), _keywordsTitleExtra);
                        if (Unit != BulkUnit.None) {
                            Index.AddToHashString(Unit.ToText(), _keywordsTitleExtra);
                        }
                    }
                }
                if (_keywordsTitleCode == null) {
                    _keywordsTitleCode = new HashSet<string>();

                    Index.AddToHashString(Code, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHash(BarCodesOrId, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHashString(CodeSupplier, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHashString(TitleFr, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHashString(TitleEn, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHashString(Keywords, _keywordsTitleCode, _keywordsTitleExtra);
                    Index.AddToHashString(CategoryBrandStr, _keywordsTitleCode, _keywordsTitleExtra);
                }

                if (_keywordsCategoryBrand == null) {
                    _keywordsCategoryBrand = new HashSet<string>();
                    foreach (int idCategory in IdCategoriesComplete) {
                        var category = Db.Categories.Get(idCategory);
                        if (category != null) {
                            Index.AddToHash(category.KeywordsComplete, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                        }
                    }

                    if (AttributeValues != null) {
                        foreach (var att in AttributeValues) {
                            Index.AddToHashString(GetAttributValuesStr(att.Key), _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                        }
                    }
                }

                if (_keywordsDescription == null) {
                    _keywordsDescription = new HashSet<string>();
                    Index.AddToHashString(Keywords, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                    Index.AddToHashString(NoteInternal, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                    Index.AddToHashString(DescriptionFr, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                    Index.AddToHashString(DescriptionEn, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                    Index.AddToHashString(CategoryStr, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                    Index.AddToHashString(CategorySupplierStr, _keywordsDescription, _keywordsCategoryBrand, _keywordsTitleExtra, _keywordsTitleCode);
                }
            }
        }

        public char TaxCode {
            get { return _taxCode; }
            set {
                if (_taxCode == value) {
                    return;
                }
                _taxCode = char.ToUpperInvariant(value);
                OnPropertyChanged("TaxCode");
            }
        }

        public bool IsTangible {
            get {
                if (Type == ProductType.Event) {
                    return false;
                }
                return !_isNotTangible;
            }
            set { _isNotTangible = !value; }
        }
        public DateTime DateBoUntil {
            get {
                if (Status != ProductStatus.BO) {
                    return DateTime.MinValue;
                }
                return _dateBoUntil;
            }
            set { _dateBoUntil = value; }
        }

        public DateTime DateNoReOrder {
            get {
                if (Status != ProductStatus.Active) {
                    return DateTime.MinValue;
                }
                return _dateNoReOrder;
            }
            set { _dateNoReOrder = value; }
        }
        public string CodeSupplier {
            get { return _codeSupplier; }
            set {
                if (_codeSupplier == value) {
                    return;
                }
                _codeSupplier = value;
                OnPropertyChanged("CodeSupplier");
            }
        }
        public int IdCategoryBrand {
            get {
                // A stored brand id of 1 is treated as no brand and reset to 0 on read.
                if (_idCategoryBrand == 1) {
                    _idCategoryBrand = 0;
                }
                return _idCategoryBrand;
            }
            set {
                if (_idCategoryBrand == value) {
                    return;
                }
                _idCategoryBrand = value;
                ResetCaching();
                OnPropertyChanged("IdCategoryBrand");
            }
        }
        public HashSet<int> IdCategorySuppliers {
            get {
                if (_idCategorySuppliers == null) {
                    _idCategorySuppliers = new HashSet<int>();
                }
                return _idCategorySuppliers;
            }
            set {
                if ((_idCategorySuppliers == null || _idCategorySuppliers.Count == 0) && (value == null || value.Count == 0)) {
                    return;
                }
                if ((_idCategorySuppliers != null && value != null && _idCategorySuppliers.Count == value.Count && _idCategorySuppliers.Intersect(value).Count() == _idCategorySuppliers.Count)) {
                    return;
                }
                _idCategorySuppliers = value;
                OnPropertyChanged("IdCategorySuppliers");
                ResetCaching();
            }
        }
        public HashSet<int> IdCategories //empty list require usually explicit user selection for the category
        {
            get {
                // IdCategoryDefault is added to the set on every read, so the default category is
                // always part of IdCategories.
                if (_idCategories == null && _idCategories == null) {
                    _idCategories = new HashSet<int>();
                }
                if (IdCategoryDefault != 0) {
                    _idCategories.Add(IdCategoryDefault);
                }
                return _idCategories;
            }
            set {
                if ((_idCategories == null || _idCategories.Count == 0) && (value == null || value.Count == 0)) {
                    return;
                }
                if ((_idCategories != null && value != null && _idCategories.Count == value.Count && _idCategories.Intersect(value).Count() == _idCategories.Count)) {
                    return;
                }
                _idCategories = value;
                OnPropertyChanged("IdCategories");
            }
        }

        public decimal Price {
            get {
                // Gift card price is always zero. The store's inventory price, when not zero,
                // comes before the locked margin and the base price.
                if (Code == Product.GiftCardCode) {
                    return decimal.Zero;
                }
                var qty = GetInventoryForStore(Settings.IdStore);
                if (qty.Price != 0) {
                    return qty.Price;
                }
                if (ProfitPercentageIsLock) {
                    var totalCost = CostTotal;
                    // Price from cost at a fixed margin on price. Example: cost 60 with 40% margin
                    // gives 60 / 60 × 100 = 100.00.
                    var resultPercentage = Math.Round(Util.SafeDivision(totalCost, 100m - ProfitPercentage) * 100m, 2);
                    return resultPercentage;
                }
                return _price;
            }
            set {
                if (_price != value) {
                    _price = value;
                    OnPropertyChanged("Price");
                }
            }
        }

        /// <summary>
        ///look out for price includes tax
        /// </summary>
        public decimal Profit {
            get {
                return Util.SafeDivision(Price - CostTotal, Price);
            }
        }

        public decimal PriceDisplay {
            get {
                if (!Settings.PriceIncludeTaxes) {
                    return Price;
                }
                return Tax.AddTax(Price);
            }
            set {
                if (!Settings.PriceIncludeTaxes) {
                    Price = value;
                } else {
                    Price = Tax.RemoveTax(value);
                }
            }
        }

        public decimal PriceMinDisplay {
            get {
                if (!Settings.PriceIncludeTaxes) {
                    return MinCost;
                }
                return Tax.AddTax(MinCost);
            }
            set {
                if (!Settings.PriceIncludeTaxes) {
                    MinCost = value;
                } else {
                    MinCost = Tax.RemoveTax(value);
                }
            }
        }

        public decimal PriceLiquidationDisplay {
            get {
                if (!Settings.PriceIncludeTaxes) {
                    return PriceLiquidation;
                }
                return Tax.AddTax(PriceLiquidation);
            }
            set {
                if (!Settings.PriceIncludeTaxes) {
                    PriceLiquidation = value;
                } else {
                    PriceLiquidation = Tax.RemoveTax(value);
                }
            }
        }

        /// <summary>
        /// Visible only for administrators
        /// </summary>
        public string NoteInternal {
            get {
                return _noteInternal;
            }
            set {
                if (_noteInternal == value) {
                    return;
                }
                _noteInternal = Util.Intern(value);
                OnPropertyChanged("NoteInternal");
            }
        }

        public int IdReference {
            get {
                return _idReference;
            }
            set {
                if (_idReference == value) {
                    return;
                }
                _idReference = value;
                OnPropertyChanged("IdReference");
            }
        }

        public ProductStatus Status {
            get {
                // The getter writes the status itself: an active product whose no-reorder date has
                // passed becomes Liquidation as soon as it is read.
                if (_status == ProductStatus.Active && _dateNoReOrder != DateTime.MinValue && _dateNoReOrder < DateTime.Today) {
                    _status = ProductStatus.Liquidation;
                }
                return _status;
            }
            set {
                if (_status == value) {
                    return;
                }
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public string Code {
            get {
                return _code;
            }
            set {
                // Once the code is the gift card code it can no longer be changed through this
                // setter. ResetCode clears the field directly.
                if (value == _code || _code == Product.GiftCardCode) {
                    return;
                }
                _code = value;
                OnPropertyChanged("Code");
            }
        }

        public string Barcodes {
            get {
                return _barcodes;
            }
            set {
                if (value == _barcodes) {
                    return;
                }
                _barcodes = value;
                lock (_syncCaching) {
                    _barcodeParsed = null;
                }
                OnPropertyChanged("Barcodes");
                OnPropertyChanged("BarcodesParsed");
            }
        }
        public string TitleFr {
            get {
                return _titleFr;
            }
            set {
                // A title cannot be cleared while the other language is also blank, so a product
                // always keeps at least one title.
                if (value == _titleFr || (string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(_titleEn))) {
                    return;
                }
                _titleFr = Util.Intern(value);
                OnPropertyChanged("TitleFr");
            }
        }
        public string TitleEn {
            get {
                return _titleEn;
            }
            set {
                if (value == _titleEn || (string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(_titleFr))) {
                    return;
                }
                _titleEn = Util.Intern(value);
                OnPropertyChanged("TitleEn");
            }
        }
        public string DescriptionText {
            get {
                var descriptionHtml = Translation.IsFrench ? (string.IsNullOrWhiteSpace(DescriptionFr) ? DescriptionEn : DescriptionFr) : (string.IsNullOrWhiteSpace(DescriptionEn) ? DescriptionFr : DescriptionEn);
                if (!string.IsNullOrWhiteSpace(descriptionHtml)) {
                    return Util.HtmlToString(descriptionHtml, int.MaxValue);
                }
                return string.Empty;
            }
        }

        public string TextField1 {
            get {
                if (Translation.IsFrench) {
                    if (!string.IsNullOrWhiteSpace(TextField1Fr)) {
                        return TextField1Fr;
                    }
                    return TextField1En;
                }
                if (!string.IsNullOrWhiteSpace(TextField1En)) {
                    return TextField1En;
                }
                return TextField1Fr;
            }
        }

        public string TextField2 {
            get {
                if (Translation.IsFrench) {
                    if (!string.IsNullOrWhiteSpace(TextField2Fr)) {
                        return TextField2Fr;
                    }
                    return TextField2En;
                }
                if (!string.IsNullOrWhiteSpace(TextField2En)) {
                    return TextField2En;
                }
                return TextField2Fr;
            }
        }

        public string TextField3 {
            get {
                if (Translation.IsFrench) {
                    if (!string.IsNullOrWhiteSpace(TextField3Fr)) {
                        return TextField3Fr;
                    }
                    return TextField3En;
                }
                if (!string.IsNullOrWhiteSpace(TextField3En)) {
                    return TextField3En;
                }
                return TextField3Fr;
            }
        }

        [Obsolete("Use TextField1")]
        public string Ingredients => TextField1;

        public bool IsGiftCard {
            get {
                return Code == GiftCardCode;
            }
        }
        public HashSet<ushort> GetAttribValues(int idAttribut) {
            HashSet<ushort> values = null;
            if (AttributeValues != null) {
                AttributeValues.TryGetValue(idAttribut, out values);
            }
            return values;
        }

        public bool IsAttributSetOrInherited(Attribut attribut, ushort value, bool returnDefaultValue = false) {
            if (attribut == null) {
                return false;
            }

            // Value 2 with returnDefaultValue is answered as "not value 1", so products without a
            // direct setting still match.
            if (returnDefaultValue && value == 2) {
                return !IsAttributSetOrInherited(attribut, 1);
            }

            return IsAttributSetWithInherit(attribut, value);
        }

        /// <summary>
        /// Return category value and product value.
        /// If same product or category has 2 values for an attribut and HaveMultipleValues = false,
        /// only the product values are returned, category one are ignored.
        /// </summary>
        public ListDictionary<int, HashSet<ushort>> AttribsValuesComplete() {
            return ProductCachingAttributs.InstanceFromDb(Db).Get(this);
        }

        public ListDictionary<int, HashSet<ushort>> ComputeAttribsValuesComplete() {
            Dictionary<Attribut, HashSet<ushort>> lookup = new Dictionary<Attribut, HashSet<ushort>>();
            if (AttributeValues != null) {
                foreach (var ab in AttributeValues) {
                    AddAttributValueToLookup(ab, lookup);
                }
            }
            foreach (int idCat in IdCategoriesComplete) {
                var category = Db.Categories.Get(idCat);
                if (category?.AttributeValues != null) {
                    foreach (var ab in category.AttributeValues) {
                        AddAttributValueToLookup(ab, lookup);
                    }
                }
            }
            ListDictionary<int, HashSet<ushort>> results = new ListDictionary<int, HashSet<ushort>>();
            // Attributes come out in SortingOrder. The product's values are added before its
            // categories' values, so a single-value attribute keeps the product's value.
            foreach (var ab in lookup.OrderBy(kv => kv.Key.SortingOrder)) {
                results.Add(ab.Key.Id, ab.Value);
            }
            return results;
        }

        void AddAttributValueToLookup(KeyValuePair<int, HashSet<ushort>> att, Dictionary<Attribut, HashSet<ushort>> lookup) {
            var attrib = Db.Attributs.Get(att.Key);
            if (attrib != null) {
                AddAttributValueToLookupNoRecursive(lookup, attrib, att.Value);
                if (attrib.IdAttributeBasedOn != 0) {
                    var refAttrib = Db.Attributs.Get(attrib.IdAttributeBasedOn);
                    if (refAttrib != null) {
                        foreach (var v in att.Value) {
                            var attVal = attrib.GetValue(v);
                            if (attVal != null) {
                                if (attVal.ReferenceValues != null) {
                                    AddAttributValueToLookupNoRecursive(lookup, refAttrib, attVal.ReferenceValues);
                                }
                            }
                        }
                    }
                }
            }
        }

        static void AddAttributValueToLookupNoRecursive(Dictionary<Attribut, HashSet<ushort>> lookup, Attribut attrib, HashSet<ushort> values) {
            if (attrib.CanAssignMultipleValues) {
                Util.AddToDictionaryEntry(lookup, attrib, values);
            } else {
                if (!lookup.ContainsKey(attrib)) {
                    lookup[attrib] = values;
                }
            }
        }

        public bool IsAttributSet(Attribut attrib) {
            var values = GetAttribValuesComplete(attrib);
            return values != null && values.Count > 0;
        }

        public bool IsAttributSetDirectly(Attribut attrib) {
            if (AttributeValues == null) {
                return false;
            }
            return AttributeValues.ContainsKey(attrib.Id);
        }

        public bool IsAttributSet(int idAttribute, ushort value) {
            var values = GetAttribValues(idAttribute);
            if (values == null) {
                return value == 0;
            }
            return values.Contains(value);
        }

        /// <summary>
        /// Return true if the product has the attribut, even if the value is not explicitly set value, the inherited vlaue produces the valueToLookFor
        /// </summary>
        public bool IsAttributSetWithInherit(Attribut attribut, ushort value) {
            var values = GetAttribValuesComplete(attribut);
            if (values == null) {
                return value == 0;
            }
            return values.Contains(value);
        }

        public void AttributSet(int idAttribute, ushort value) {
            if (_AttributSet(idAttribute, value, true)) {
                OnPropertyChanged("AttributeValues");
                ResetCaching();
            }
        }

        public void AttributSet(Attribut attribut, ushort value, bool isChecked) {
            if (attribut.CanAssignMultipleValues) {
                if (isChecked) {
                    AttributAdd(attribut.Id, value);
                } else {
                    AttributRemove(attribut.Id, value);
                }
            } else {
                if (isChecked) {
                    AttributSet(attribut.Id, value);
                } else {
                    AttributRemove(attribut.Id, value);
                }
            }

            //caching is resetted because empty list != null
            _titleExtraCachingFr = _titleExtraCachingEn = null;
        }

        /// <summary>
        /// add a value to an attribut that could have several values.
        /// Use AttributSet if the attribut cannot have several values.
        /// </summary>
        public void AttributAdd(int idAttribute, ushort value) {
            if (_AttributSet(idAttribute, value, false)) {
                OnPropertyChanged("AttributeValues");
            }
        }

        /// <summary>
        /// Value 0 removes the attribute. Returns whether the set changed, so callers only raise
        /// events on a real change.
        /// </summary>
        bool _AttributSet(int idAttribute, ushort value, bool clearPreviousValue) {
            if (value == 0) {
                return AttributeValues != null ? AttributeValues.Remove(idAttribute) : false;
            }

            HashSet<ushort> values = null;
            if (AttributeValues == null) {
                AttributeValues = new Dictionary<int, HashSet<ushort>>();
            } else {
                AttributeValues.TryGetValue(idAttribute, out values);
            }

            if (values == null) {
                values = new HashSet<ushort>();
                AttributeValues.Add(idAttribute, values);
            } else if (clearPreviousValue) {
                values.Clear();
            }

            return values.Add(value);
        }

        public void AttributRemove(int idAttribute, ushort value) {
            if (AttributeValues == null) {
                return;
            }

            HashSet<ushort> values;
            AttributeValues.TryGetValue(idAttribute, out values);
            if (values == null) {
                return;
            }
            values.Remove(value);
            if (values.Count == 0) {
                AttributeValues.Remove(idAttribute);
            }
            OnPropertyChanged("AttributeValues");

        }

        /// <summary>
        /// Remove all values of an attribut
        /// </summary>
        public void AttributRemove(int idAttribute) {
            if (AttributeValues == null) {
                return;
            }

            HashSet<ushort> values;
            AttributeValues.TryGetValue(idAttribute, out values);
            if (values == null) {
                return;
            }
            AttributeValues.Remove(idAttribute);
            _titleExtraCachingFr = _titleExtraCachingEn = null;
            OnPropertyChanged("AttributeValues");
        }

        public ProductInventory GetInventoryForStoreOrAllStores(int idStore) {
            if (idStore != 0) {
                return GetInventoryForStore(idStore);
            }

            return GetInventoryForStores(Db.Stores.ActiveStores.Select(s => s.Id));
        }

        public ProductInventory GetInventoryForStores(IEnumerable<int> storeSelected) {
            // One store returns that store's own object, which is live. Several stores return a
            // new summed copy, and for flags the last non-null store wins.
            if (storeSelected.Count() == 1) {
                return GetInventoryForStore(storeSelected.First());
            } else {
                var sum = new ProductInventory();
                foreach (int idStore in storeSelected) {
                    var inv = GetInventoryForStore(idStore);
                    sum.Qty += inv.Qty;
                    sum.QtyMin += inv.QtyMin;
                    sum.SaleStats += inv.SaleStats;
                    sum.QtyFrontStore += inv.QtyFrontStore;
                    sum.QtyBackStore += inv.QtyBackStore;
                    sum.QtyInProcess += inv.QtyInProcess;
                    sum.QtyInTransfer += inv.QtyInTransfer;
                    if (sum.SupplierOrderQty == null && inv.SupplierOrderQty != null) {
                        sum.SupplierOrderQty = new Dictionary<int, decimal>();
                    }
                    Util.AddToDictionary(sum.SupplierOrderQty, inv.SupplierOrderQty);
                    sum.QtyReserved += inv.QtyReserved;
                    if (inv.ReOrderRequest != null) {
                        sum.ReOrderRequest = inv.ReOrderRequest;
                    }
                    if (inv.FlagRecountRequest != null) {
                        sum.FlagRecountRequest = inv.FlagRecountRequest;
                    }
                    if (inv.FlagPriceChange != null) {
                        sum.FlagPriceChange = inv.FlagPriceChange;
                    }
                    if (inv.FlagYellow != null) {
                        sum.FlagYellow = inv.FlagYellow;
                    }
                    if (inv.FlagGreen != null) {
                        sum.FlagGreen = inv.FlagGreen;
                    }
                    if (inv.FlagPurple != null) {
                        sum.FlagPurple = inv.FlagPurple;
                    }
                    if (inv.FlagOrange != null) {
                        sum.FlagOrange = inv.FlagOrange;
                    }
                    if (inv.FlagBlack != null) {
                        sum.FlagBlack = inv.FlagBlack;
                    }
                    if (inv.FlagTeal != null) {
                        sum.FlagTeal = inv.FlagTeal;
                    }
                    if (inv.ReOrderRequest != null && sum.ReOrderRequest == null) {
                        sum.ReOrderRequest = inv.ReOrderRequest;
                    }
                }
                return sum;
            }
        }

        /// <summary>
        /// Creates and stores an empty inventory for an unknown store, so this never returns null.
        /// </summary>
        public ProductInventory GetInventoryForStore(int idStore) {
            if (Inventories == null) {
                Inventories = new ConcurrentDictionary<int, ProductInventory>();
            }

            ProductInventory qty;
            if (!Inventories.TryGetValue(idStore, out qty) || qty == null) {
                qty = new ProductInventory();
                Inventories[idStore] = qty;
            }
            if (qty != null) {
                qty.IdStore = idStore;
            }
            return qty;
        }

        public decimal GetInventoryTotal(int idStore = 0) {
            if (Inventories == null) {
                return decimal.Zero;
            }
            if (idStore == 0) {
                return Inventories.Values.Sum(i => Math.Max(0, i.QtyInStockOrInTransfer));
            }
            return GetInventoryForStore(idStore)?.QtyInStockOrInTransfer ?? decimal.Zero;
        }

        public decimal GetQtyOrderedTotal() {
            if (Inventories == null) {
                return decimal.Zero;
            }
            return Inventories.Values.Sum(i => Math.Max(0, i.QtyOrdered));
        }

        public decimal InStock {
            get {
                if (Inventories == null) {
                    return decimal.Zero;
                }
                return Inventories.Values.Sum(i => i.InStock);
            }
        }

        public decimal QtyAvailableOnline(InternetOrder order) {
            decimal sum = decimal.Zero;
            foreach (var store in DatabaseInterface.StoreOnlineThatShipOrPickup(order)) {
                sum += QtyAvailableOnlineWithNegative(store.Id);
            }

            return sum;
        }
        public decimal InStockOrCanBeCreated {
            get {
                return Math.Max(decimal.Zero, InStockOrCanBeCreatedWithNegative);
            }
        }

        public decimal InStockOrCanBeCreatedOnline(InternetOrder order) {
            return Math.Max(decimal.Zero, QtyAvailableOnline(order));
        }

        public decimal InStockOrCanBeCreatedWithNegative {
            get {
                return _CalculateInStockOrCanBeCreated(product => product.InStock);
            }
        }

        public decimal GetQtyOrderedAtSupplier(int idStore) {
            if (IsCreation) {
                return decimal.Zero;
            }
            return _CalculateInStockOrCanBeCreated(product => product.GetInventoryForStore(idStore).QtyOrdered);
        }

        /// <summary>
        /// Adds to the caller's own stock what linked source products can supply, each scaled by
        /// the ratio of normalized volumes. Used for plain stock, for supplier orders and for
        /// per-store stock through the delegate.
        /// </summary>
        decimal _CalculateInStockOrCanBeCreated(Func<Product, decimal> functionInStock) {
            decimal inStock = functionInStock(this);

            // Bulk reference path: only products of the same group are summed, and the reference's
            // own parent is used only when it shares the group key.
            if (ReInventoryIdProduct != 0 && Volume > 0) {
                //this product is consider to be made from a different product and will influence the inventory for the opening of the other.
                //we support only one level of reInventoring
                //Volume needs to be a good indicator to know how many the other product can make
                //Example: a bulk candy can be made from the parent #1 liquorice (for inventory), so when this product has no inventory we look 
                //to see if the product #1 has sufficient qty
                string groupByKey = this.GroupByKey;
                bool productNotGrouped = DatabaseInterface.LoadProduct(ReInventoryIdProduct)?.GroupByKey == groupByKey;
                if (IsBulkReference && !string.IsNullOrWhiteSpace(groupByKey) && productNotGrouped) {
                    var prodcutsSameTemplate = DatabaseInterface.GetGroupOf(groupByKey, true);
                    if (prodcutsSameTemplate != null) {
                        foreach (var product in prodcutsSameTemplate.Where(p => p.Id == ReInventoryIdProduct || p.BulkPurchase)) {
                            //not same as not is bulk, like Is1KgOr1G, which is truly a bulk not just a reference
                            inStock += functionInStock(product) * Util.SafeDivision(product.VolumeNormalized, VolumeNormalized);
                        }
                    }
                    return inStock;
                } else {
                    var parent = DatabaseInterface.LoadProduct(ReInventoryIdProduct);
                    if (parent != null) {
                        decimal parentInStock = functionInStock(parent);
                        if (parent.ReInventoryIdProduct != 0 && parent.Volume > 0) {
                            var grandParent = DatabaseInterface.LoadProduct(parent.ReInventoryIdProduct);
                            if (grandParent != null) {
                                decimal grandInStock = functionInStock(grandParent);
                                if (grandInStock > 0) {
                                    //for this example look at Coulis de Framboises: which has 5 products idProduct level
                                    //grandParent = Framboise en Grain (gramme)
                                    //parent = Coulis Framboise BIO 1KG
                                    //this = 1 bouteille de Coulis Framboise 1KG BIO
                                    decimal conversionGrandToParent = grandParent.VolumeNormalized / parent.VolumeNormalized;
                                    parentInStock += grandInStock * conversionGrandToParent;
                                }
                            }

                        }
                        // Example: parent normalized to 1000 and this product to 250 gives 4 of
                        // this per parent unit.
                        decimal conversionParentToThis = parent.VolumeNormalized / VolumeNormalized;
                        inStock += parentInStock * conversionParentToThis;
                    }
                }
                return inStock;
            }

            // Generic chain: walks ReInventoryIdProduct links upward, multiplying each level's
            // ratio so deeper stock counts in this product's units.
            var item = this;
            decimal bulkConversionProductLevelAccumulator = 1;
            //to avoid conditional infinity loop, only need this for that
            HashSet<int> productLoadedSafety = new HashSet<int>();
            while (true) {
                int parentId = item.ReInventoryIdProduct;
                // Stops on a repeated id so that a cycle of parent links cannot loop forever.
                if (parentId == 0 || productLoadedSafety.Contains(parentId)) {
                    break;
                }
                productLoadedSafety.Add(parentId);
                var parent = DatabaseInterface.LoadProduct(parentId);
                if (parent == null) {
                    break;
                }

                // The accumulator is multiplied before use, so a chain 1→2 (ratio 4) and 2→3
                // (ratio 10) counts product 3 as 40 of this.
                bulkConversionProductLevelAccumulator *= item.ReInventoryQtyNormalized;
                inStock += functionInStock(parent) * bulkConversionProductLevelAccumulator;
                item = parent;
            }

            return inStock;
        }

        public decimal GetInStockOrCanBeCreated(int idStore) {
            if (IsCreation) {

                return GetInventoryForStore(idStore).InStock + _MaxQtyOrderedOnlineForSubItems(p => p.GetInStockOrCanBeCreated(idStore));
            }
            return _CalculateInStockOrCanBeCreated(product => product.GetInventoryForStore(idStore).InStock);
        }

        public decimal QtyAvailableOnlineWithNegative(int idStore) {
            var inv = GetInventoryForStore(idStore);
            if (inv.HideOnline) {
                return 0;
            }

            var sum = GetInStockOrCanBeCreated(idStore);
            // Stock set aside for the store is taken off first, with a floor of 0. Transfers count
            // fully or only make up a negative amount, depending on settings.
            if (inv.QtyReservervedForInStore > 0) {
                sum = Math.Max(0, sum - inv.QtyReservervedForInStore);
            }
            if (Settings.TransfertCountAsInStock) {
                sum += inv.QtyInTransfer;
            } else if (sum < 0) {
                sum = Math.Min(0, sum + inv.QtyInTransfer);
            }
            if (Settings.SupplierOrderCountAsInStock) {
                sum += inv.QtyOrdered;
            }
            return sum;
        }

        public decimal QtyAvailableOnline(int idStore) {
            return Math.Max(QtyAvailableOnlineWithNegative(idStore), 0);
        }

        public void SetPictureId(int idPicture) {
            if (idPicture != PictureId) {
                PictureId = idPicture;
                PictureVersion++;
            }
        }

        public bool AddPicture(int idPicture) {
            if (idPicture == 0) {
                return false;
            }
            if (PictureId == idPicture || (PicturesSecondary != null && PicturesSecondary.Contains(idPicture))) {
                return false;
            }
            if (PictureId == 0) {
                SetPictureId(idPicture);
            } else {
                if (PicturesSecondary == null) {
                    PicturesSecondary = new List<int>();
                }
                PicturesSecondary.Add(idPicture);
            }
            return true;
        }

        public void RemovePicture(int idPicture) {
            if (PicturesSecondary != null && PicturesSecondary.Contains(idPicture)) {
                PicturesSecondary.Remove(idPicture);
            } else if (PictureId == idPicture) {
                SetPictureId(0);
                if (PicturesSecondary != null && PicturesSecondary.Count > 0) {
                    SetPictureId(PicturesSecondary.First());
                    PicturesSecondary.RemoveAt(0);
                }
            }
        }

        public bool CanViewByStoreEffective(int idStore) {
            if (!Db.Stores.IsMultipleStore) {
                return true;
            }
            if (VisibilityByStore != null) {
                return VisibilityByStore.CanView(idStore);
            }
            foreach (int idCat in IdCategoriesComplete) {
                var cat = Db.Categories.Get(idCat);
                if (cat?.VisibilityByStore != null && !cat.VisibilityByStore.CanView(idStore)) {
                    return false;
                }
            }
            return true;
        }

        public bool CanViewByGroupEffective(HashSet<int> idGroups) {
            if (VisibilityByGroup != null && !VisibilityByGroup.CanView(idGroups)) {
                return false;
            }
            foreach (int idCat in IdCategoriesComplete) {
                var cat = Db.Categories.Get(idCat);
                if (cat?.VisibilityByGroup != null && !cat.VisibilityByGroup.CanView(idGroups)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a price-embedded barcode: prefix, price in cents padded to 5 digits, then a
        /// trailing 0. Example: 12.34 with prefix 20 gives 20012340.
        /// </summary>
        public string BarcodeWithPrice(decimal? price) {
            int pricePrecision = 100;
            if (price != null && IsBarcodePrefix) {
                var prefix = BarCodesPrefix.FirstOrDefault();
                return prefix + ((int)(price.Value * pricePrecision)).ToString().PadLeft(5, '0') + "0";
            }
            return BarCodeOrId;
        }

        #region Load, Save, Print

        public string GetUrlShort() {
            return string.Format("{0}/{1}/Product.aspx?id={2}", Settings.WebSite, Translation.Lang, Id);
        }

        public string GetUrlTemplate(string lang = null) {
            if (lang == null) {
                lang = Translation.Lang;
            }
            var tmp = "/" + lang + "/";
            var groupByKey = GroupByKey;
            if (string.IsNullOrWhiteSpace(groupByKey)) {
                IsCombine = false;
                return GetUrl(lang);
            }
            return tmp + "T-" + Uri.EscapeDataString(groupByKey);
        }

        public decimal GetPrice(decimal qty) {
            var p = Price;
            if (PriceDiscount != null) {
                return PriceDiscount.GetPrice(qty, p);
            }
            return p;
        }

        /// <summary>
        /// Weighted match score. Matching every token in the title extra keywords doubles the total
        /// at the end.
        /// </summary>
        public int ComputeSearchScore(SearchQuery query, Dictionary<string, int> details = null) {
            ComputeKeywords();

            bool success = true;
            foreach (char letter in query.SingleLetter) {
                if (!_keywordsTitleExtra.Contains(letter.ToString())) {
                    success = false;
                    break;
                }
            }
            if (success) {
                foreach (string token in query.Tokens) {
                    if (!_keywordsTitleExtra.Contains(token)) {
                        success = false;
                        break;
                    }
                }
            }

            var score = 0;


            if (success) {
                score += AddScore(1, "all keywords", details);
            }
            score += AddScore(query.MatchScore(_keywordsTitleExtra) * 3, "title extra", details);
            score += AddScore(query.MatchScore(_keywordsTitleCode) * 2, "title code", details);
            score += AddScore(query.MatchScore(_keywordsCategoryBrand), "brand code", details);
            score += AddScore(query.MatchScore(_keywordsDescription) / 3, "description", details);
            if (query.Tokens.Contains(Id.ToString())) {
                score += AddScore(40, "id of the product", details);
            }

            if (Util.StripAccent(TitleFull).IndexOf(query.OriginalNoAccent, StringComparison.CurrentCultureIgnoreCase) != -1) {
                score += AddScore(15, "middle of string", details);
            }

            if (Code != null && Code.Equals(query.Original, StringComparison.CurrentCultureIgnoreCase)) {
                score += AddScore(80, "code equal", details);
            } else if (Code != null && query.Original.Contains(Code)) {
                score += AddScore(5, "code contains", details);
            }

            if (CodeSupplier != null && CodeSupplier.Equals(query.Original, StringComparison.CurrentCultureIgnoreCase)) {
                score += AddScore(100, "code supplier equal", details);
            }

            if (BarCode != null && BarCode.Equals(query.Original, StringComparison.CurrentCultureIgnoreCase)) {
                score += AddScore(100, "barcode equal", details);
            }

            if (score > 0 && DatabaseInterface.SortingDefaultAttrib == 0) {
                if (IsInStock(null)) {
                    score += AddScore(1, "in stock", details);
                }
                if (DateProductStar != DateTime.MinValue) {
                    score += AddScore(2, "star product", details);
                }
            }

            if (Settings.BrandLeadingBonus > 0) {
                if (CategoryBrand?.Leading == true) {
                    score += Settings.BrandLeadingBonus / 100;
                }

            }

            if (success) {
                score *= 2;
            }

            return score;
        }

        int AddScore(int scoreToAdd, string reason, IDictionary<string, int> details) {
            if (details != null) {
                details[reason] = scoreToAdd;
            }
            return scoreToAdd;
        }

        /// <summary>
        /// Do not take into account negative promotion
        /// </summary>
        public PromotionPercentage GetBestRebate(IEnumerable<Promotion> promotions) {
            PromotionPercentage rebate = new PromotionPercentage();
            if (!IsPriceDefined) {
                return rebate;
            }

            // The promotion with id -1 stands for liquidation pricing.
            var liquidationPromotion = promotions.FirstOrDefault(p => p.Id == Promotion.IdPromotionLiquidation);
            if (liquidationPromotion != null) {
                if (PriceLiquidation > 0 && PriceLiquidation < Price) {
                    rebate = new PromotionPercentage();
                    rebate.SinglePercentage = ((Price - PriceLiquidation) / Price);
                    rebate.SinglePromo = liquidationPromotion;
                    rebate.SinglePrice = PriceLiquidation;
                }
            }
            foreach (var promo in promotions) {
                if (promo.IsTemplateRebateSingle) {
                    var rebateAmount = promo.RebateAmount(this);
                    var percentage = (rebateAmount / this.Price);
                    if (percentage > rebate.SinglePercentage) {
                        rebate.SinglePercentage = percentage;
                        rebate.SinglePromo = promo;
                        rebate.SinglePrice = this.Price - rebateAmount;
                    }
                } else if (promo.IsTemplateRebateGroup) {
                    var percentage = promo.RebatePourcentage(this);
                    if (percentage > rebate.GroupPercentage) {
                        rebate.GroupPercentage = percentage;
                        rebate.GroupPromo = promo;
                    }
                }
            }

            return rebate;
        }

        public bool HasProblemProductShouldBeInactif {
            get {
                if (!Active || Type == ProductType.NonInventoryProduct || (DateCreated.AddMonths(1) > DateTime.Today && DateSales == DateTime.MinValue)) {
                    return false;
                }
                if (Status == ProductStatus.SpecialOrder) {
                    return false;
                }
                if (Type == ProductType.Event && AvailableAt < DateTime.Now) {
                    return true;
                }
                if (Status == ProductStatus.Liquidation || DateSales.AddMonths(12) < DateTime.Now) {
                    return HasNoInventoryOrReservations;
                }
                return false;
            }
        }

        public bool HasNoInventoryOrReservations {
            get {
                if (Inventories != null) {
                    return Inventories.Values.All(i => i.Qty == decimal.Zero && i.QtyInProcess == decimal.Zero && i.QtyInTransfer == decimal.Zero && i.QtyReserved == decimal.Zero && i.QtyOrdered == decimal.Zero && i.ReOrderRequest == null);
                }
                return true;
            }
        }

        public ISet<int> IdDistributors {
            get {
                var cat = CategoryBrand;
                if (cat?.IdDistributors != null) {
                    if (IdCategorySuppliers != null && IdCategorySuppliers.Any()) {
                        return new HashSet<int>(cat.IdDistributors.Union(IdCategorySuppliers));
                    }
                    return new HashSet<int>(cat.IdDistributors);
                }
                return this.IdCategorySuppliers;
            }
        }

        /// <summary>
        /// If IdDistributors is empty return the brand
        /// </summary>
        public ISet<int> DistributorsEffective {
            get {
                var distributors = IdDistributors;
                if (distributors == null || distributors.Count == 0) {
                    if (IdCategoryBrand != 0) {
                        return new HashSet<int>(new[] { IdCategoryBrand });
                    }
                }
                return distributors;
            }
        }

        /// <summary>
        /// Always return the brand if defined
        /// </summary>
        public ISet<int> IdDistributorsAndBrand {
            get {
                ISet<int> s = IdDistributors;
                if (IdCategoryBrand != 0) {
                    if (s == null) {
                        s = new HashSet<int>();
                    } else {
                        s = new HashSet<int>(s);
                    }

                    s.Add(IdCategoryBrand);
                }
                return s;
            }
        }

        public IEnumerable<int> InheritedDistributorsOrBrand {
            get {
                if (IdCategorySuppliers != null && IdCategorySuppliers.Count > 0) {
                    return null;
                }

                if (CategoryBrand != null) {
                    if (CategoryBrand.IdDistributors != null) {
                        return CategoryBrand.IdDistributors;
                    }

                    return new HashSet<int>(new[] { IdCategoryBrand });
                }
                return null;
            }
        }

        public HashSet<ushort> GetAttribValuesComplete(Attribut attrib) {
            if (attrib == null) {
                return null;
            }

            HashSet<ushort> values;
            ProductCachingAttributs.InstanceFromDb(Db).Get(this).TryGetValue(attrib.Id, out values);
            return values;
        }

        public bool CanBeViewOnline => this.CanBeViewOnlineWithReason(out _);

        public bool CanBeViewOnlineWithReason(out string reason) {
            if (Status == ProductStatus.Inactive) {
                reason = "StatusInactive";
                return false;
            }

            if (Status == ProductStatus.NotForSale) {
                reason = "StatusNotForSale";
                return false;
            }

            if (NotDisplayWebSite) {
                reason = "NotVisibleOnline";
                return false;
            }


            if (!HasPicture) {
                reason = "WithoutPhoto";
                return false;
            }

            if (Type == ProductType.NonInventoryProduct) {
                reason = "WithoutInventory";
                return true;
            }


            if (SaleByWeight && Is1KgOr1G) {
                reason = "ArticleSoldByWeight";
                return false;
            }

            if (IsPreOrderOrSoonAvailable) {
                //also use CannotBePreOrder
                reason = "CannotBePreOrder";
                return !CannotBePreOrder;
            }

            if (Type == ProductType.Event && AvailableAt < DateTime.Today) {
                reason = "ExpirationDate";
                return false;
            }

            if (IdCategories == null || IdCategories.Count == 0) {
                reason = "Category";
                return false;
            }

            var defaultCategory = Db.Categories.Get(IdCategoryDefault);

            if (defaultCategory == null || !defaultCategory.Active) {
                reason = "Category";
                return false;
            }

            if (HideIfOutOfStock && Status != ProductStatus.SpecialOrder) {
                reason = "DisplayIfOutOfStock";
                bool result = QtyAvailableOnline(null) > decimal.Zero;
                if (!result && (Inventories?.Values?.Any((ProductInventory inv) => inv.HideOnline) ?? false)) {
                    reason = "VisibleOnline";
                }

                return result;
            }

            if (Status == ProductStatus.Liquidation || Status == ProductStatus.Seasonal || PriceLiquidation != 0 && Status != ProductStatus.SpecialOrder) {
                if (Status == ProductStatus.Seasonal) {
                    reason = "StatusSeasonal";
                }
                else {
                    reason = "PromotionLiquidation";
                }
                
                return IsInStock(null);
            }

            reason = null;
            return true;
        }

        public string GetAttributValuesStr(int idAttribut, string lang = null) {
            var attrib = Db.Attributs.Cache(idAttribut);
            if (attrib != null) {
                var values = GetAttribValues(attrib.Id);
                if (values != null) {
                    return attrib.GetValueStr(values, lang);
                }

            }
            return null;
        }

        public string GetAttributValuesCompleteStr(int idAttribut, string lang = null) {
            var attrib = Db.Attributs.Cache(idAttribut);
            if (attrib != null && attrib.CanBeAssignedToProduct(this)) {
                var values = GetAttribValuesComplete(attrib);
                if (values != null) {
                    return attrib.GetValueStr(values, lang);
                }
            }
            return null;
        }

        public int GetAttributValueOrder(int idAttribute, Dictionary<ushort, int> attributeValuesPosition) {
            if (attributeValuesPosition == null) {
                return 0;
            }

            var values = GetAttribValues(idAttribute);
            if (values == null || values.Count == 0) {
                return 0;
            }

            var order = 0;
            attributeValuesPosition.TryGetValue(values.First(), out order);
            return order;
        }

        public byte[] Serialized() {
            MemoryStream ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, this);
            return ms.ToArray();
        }

        /// <summary>
        /// Removes category 1 from stored data, and treats a type of 0 as an inventory product.
        /// </summary>
        public static Product Deserialize(byte[] data) {
            var stream = new MemoryStream(data);
            var obj = ProtoBuf.Serializer.Deserialize<Product>(stream);

            if (obj._idCategories?.Contains(1) == true) {
                obj._idCategories.Remove(1);
            }

            if (obj.TypeInt == 0 //product that don't have type set and are inventoried
                ) {
                obj.Type = ProductType.InventoryProduct;
            }
            return obj;
        }


        /// <summary>
        /// Only the base _price is copied, not Price, so a store price or a locked margin is not
        /// baked into the copy. The code is copied through the field to get past the gift card lock
        /// in the Code setter.
        /// </summary>
        void _CopyDataFrom(Product product, bool copyInventory) {
            Id = product.Id;
            _code = product._code;
            CodeSupplier = product.CodeSupplier;
            Barcodes = product.Barcodes;
            Status = product.Status;
            CostMaterial = product.CostMaterial;
            CostTransport = product.CostTransport;
            CostCustoms = product.CostCustoms;
            CostBuild = product.CostBuild;
            CostLabor = product.CostLabor;
            TitleFr = product.TitleFr;
            TitleEn = product.TitleEn;
            DescriptionFr = product.DescriptionFr;
            DescriptionEn = product.DescriptionEn;
            IdCategoryBrand = product.IdCategoryBrand;
            IdCategorySuppliers = product.IdCategorySuppliers;
            IdCategoryDefault = product.IdCategoryDefault;
            MinCost = product.MinCost;
            DateCreated = product.DateCreated;
            DateFirstVisibleWeb = product.DateFirstVisibleWeb;
            DateModified = product.DateModified;
            DateSales = product.DateSales;
            DateReStocked = product.DateReStocked;
            DateNoReOrder = product.DateNoReOrder;
            NoDiscount = product.NoDiscount;
            NoPoints = product.NoPoints;
            NoFreeShipping = product.NoFreeShipping;
            NotDisplayAsNew = product.NotDisplayAsNew;
            DateAvailableAt = product.DateAvailableAt;
            _price = product._price;
            ProfitPercentage = product.ProfitPercentage;
            ProfitPercentageIsLock = product.ProfitPercentageIsLock;
            PriceLiquidation = product.PriceLiquidation;
            TaxCode = product.TaxCode;
            NoTaxIfMoreThanX = product.NoTaxIfMoreThanX;
            CannotBePreOrder = product.CannotBePreOrder;
            Keywords = product.Keywords;
            TypeInt = product.TypeInt;
            PictureId = product.PictureId;
            IdPictureMatrix = product.IdPictureMatrix;
            PictureVersion = product.PictureVersion;
            PicturesSecondary = product.PicturesSecondary;
            ShippingCost = product.ShippingCost;
            PerItemShippingCost = product.PerItemShippingCost;
            NotDisplayWebSite = product.NotDisplayWebSite;
            NoteInternal = product.NoteInternal;
            NotePrint = product.NotePrint;
            NoteScreen = product.NoteScreen;
            IdCategories = product.IdCategories;
            IdCustomerNotifyReStock = product.IdCustomerNotifyReStock;
            CountByEnumeration = product.CountByEnumeration;

            // Without copyInventory, the quantities stay those of this product and only settings,
            // flags and dates per store are copied.
            if (copyInventory) {
                Inventories = product.Inventories;
            } else if (product.Inventories != null) {
                foreach (var idStore in product.Inventories.Keys) {
                    var inv = GetInventoryForStore(idStore);
                    var invCopy = product.GetInventoryForStore(idStore);
                    inv.QtyMin = invCopy.QtyMin;
                    inv.Price = invCopy.Price;
                    inv.NoReOrder = invCopy.NoReOrder;
                    inv.ExpirationDate = invCopy.ExpirationDate;
                    inv.NbOrderSuggestion = invCopy.NbOrderSuggestion;
                    inv.DateOrder = invCopy.DateOrder;
                    inv.DateRestock = invCopy.DateRestock;
                    inv.DateSale = invCopy.DateSale;
                    inv.ReOrderRequest = invCopy.ReOrderRequest;
                    inv.FlagRecountRequest = invCopy.FlagRecountRequest;
                    inv.FlagPriceChange = invCopy.FlagPriceChange;
                    inv.FlagYellow = invCopy.FlagYellow;
                    inv.FlagGreen = invCopy.FlagGreen;
                    inv.FlagPurple = invCopy.FlagPurple;
                    inv.FlagBlack = invCopy.FlagBlack;
                    inv.FlagOrange = invCopy.FlagOrange;
                    inv.FlagTeal = invCopy.FlagTeal;
                    inv.HideOnline = invCopy.HideOnline;
                    inv.QtyReservervedForInStore = invCopy.QtyReservervedForInStore;
                }
            }
            HideIfOutOfStock = product.HideIfOutOfStock;
            IsCreation = product.IsCreation;
            SecurityDepositRequired = product.SecurityDepositRequired;
            DateProductStar = product.DateProductStar;
            Videos = product.Videos;
            SubItems = product.SubItems;
            ReInventoryIdProduct = product.ReInventoryIdProduct;
            ReInventoryQty = product.ReInventoryQty;
            AttributeValues = product.AttributeValues;
            IsTangible = product.IsTangible;
            IsSeparateLine = product.IsSeparateLine;
            DateBoUntil = product.DateBoUntil;
            _expirationDate = product._expirationDate;
            ExpirationReminder = product.ExpirationReminder;
            PriceDiscount = product.PriceDiscount;
            SeoTitle = product.SeoTitle;
            SeoDescription = product.SeoDescription;
            ReOrderGroupQty = product.ReOrderGroupQty;
            SaleByWeight = product.SaleByWeight;
            NoTar = product.NoTar;
            Volume = product.Volume;
            Unit = product.Unit;
            BulkConversion = product.BulkConversion;
            BulkConversionKg = product.BulkConversionKg;
            BulkConversionL = product.BulkConversionL;
            BulkPurchase = product.BulkPurchase;
            BulkPurchaseDefault = product.BulkPurchaseDefault;
            BulkReInventoryIdProducts = product.BulkReInventoryIdProducts;
            BulkCanRefill = product.BulkCanRefill;
            IdStickerDefault = product.IdStickerDefault;
            GuidStickerDefault = product.GuidStickerDefault;
            TextField1Fr = product.TextField1Fr;
            TextField1En = product.TextField1En;
            TextField2Fr = product.TextField2Fr;
            TextField2En = product.TextField2En;
            TextField3Fr = product.TextField3Fr;
            TextField3En = product.TextField3En;
            MaxQtyPerClient = product.MaxQtyPerClient;
            ToBeExported = product.ToBeExported;
            NoCostWarning = product.NoCostWarning;
            VisibilityByStore = product.VisibilityByStore;
            VisibilityByGroup = product.VisibilityByGroup;
            AllowFraction = product.AllowFraction;
            BulkQuantityDisplayed = product.BulkQuantityDisplayed;
            IsNegativePrice = product.IsNegativePrice;
            Specifications = product.Specifications;

            ResetCaching();
        }
        #endregion



        public ObjectType ObjType => ObjectType.Product;

        [DataMember(Order = 76)]
        public Dictionary<int, decimal> SubItems;

        [DataMember(Order = 78)]
        public decimal ReInventoryQty;

        [DataMember(Order = 80)]
        public Dictionary<int, HashSet<ushort>> AttributeValues;

        /// <summary>
        /// promotion for the lines. The price at which qty are sold
        /// </summary>
        [DataMember(Order = 90)]
        public PriceDiscount PriceDiscount;

        public override string ToString() {
            return string.Format("#{0} {1}", Id, GetTitleNoExtra());
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) {
            if (_isEventsSuspended) {
                return;
            }
            if (propertyName == "AttributeValues") {
                ResetCaching();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public bool CanGetPoint {
            get {
                if (NoPoints) {
                    return false;
                }
                if (IdCategoriesComplete.Any(id => Db.Categories.Get(id)?.NoPoints ?? false)) {
                    return false;
                }
                return true;
            }
        }

        public bool CanGetFreeShipping {
            get {
                if (NoFreeShipping) {
                    return false;
                }

                if (IdCategoriesComplete.Any(id => Db.Categories.Get(id)?.NoFreeShipping ?? false)) {
                    return false;
                }

                return true;
            }
        }

        [DataMember(Order = 92)]
        public HashSet<int> IdCustomerNotifyReStock;
        [DataMember(Order = 84)] DateTime _dateBoUntil;
        [DataMember(Order = 98)] DateTime _dateNoReOrder;

        /// <summary>
        /// Use search optimised title to optimize search engine placement
        /// </summary>
        [DataMember(Order = 102)]
        public Bilingual SeoTitle;
        [DataMember(Order = 103)]
        public Bilingual SeoDescription;
        [DataMember(Order = 147)]
        public Bilingual SeoUrl = new Bilingual();
        [DataMember(Order = 104)]
        public decimal ReOrderGroupQty;
        [DataMember(Order = 108)]
        public bool SaleByWeight;
        /// <summary>
        /// examples mais en conserve
        /// </summary>
        [DataMember(Order = 145)]
        public bool NoTar;
        [DataMember(Order = 109)]
        public decimal _volume;
        [DataMember(Order = 110)]
        public BulkUnit _unit;
        [DataMember(Order = 112)]
        public decimal BulkConversion;
        [DataMember(Order = 113)]
        [DefaultValue(1)]
        public decimal BulkConversionKg;
        [DataMember(Order = 114)]
        [DefaultValue(1)]
        public decimal BulkConversionL;
        [DataMember(Order = 115)]
        public bool BulkPurchase;
        [DataMember(Order = 125)]
        public bool BulkPurchaseDefault;
        /// <summary>
        /// use for the auto refill feature to know which bulk product are re-inventoried by the current bulk product.
        /// Each bulk product that dont have a reference normalized unit has to indicat which other product can be made from him
        /// </summary>
        [DataMember(Order = 117)]
        public HashSet<int> BulkReInventoryIdProducts;
        /// <summary>
        /// for reFill indicate for the flexible amount bulk which bulk products are able to produce them (through parent reference
        /// </summary>
        [DataMember(Order = 124)]
        public HashSet<int> BulkCanRefill;
        [DataMember(Order = 119)]
        public bool ProfitPercentageIsLock;
        [DataMember(Order = 120)]
        public int IdStickerDefault;
        [DataMember(Order = 121)]
        public Guid GuidStickerDefault;
        [DataMember(Order = 122, EmitDefaultValue = false)]
        public string TextField1Fr;
        [DataMember(Order = 123, EmitDefaultValue = false)]
        public string TextField1En;
        [DataMember(Order = 132, EmitDefaultValue = false)]
        public string TextField2Fr;
        [DataMember(Order = 133, EmitDefaultValue = false)]
        public string TextField2En;
        [DataMember(Order = 134, EmitDefaultValue = false)]
        public string TextField3Fr;
        [DataMember(Order = 135, EmitDefaultValue = false)]
        public string TextField3En;
        [DataMember(Order = 126)]
        public decimal MaxQtyPerClient;
        [DataMember(Order = 127)]
        public bool NoTaxIfMoreThanX;
        [DataMember(Order = 128)]
        public bool CannotBePreOrder;
        [DataMember(Order = 139)]
        public BulkUnitQuantity BulkQuantityDisplayed;
        [DataMember(Order = 131)]
        public string CodeRef;


        public decimal Volume {
            get {
                return _volume;
            }
            set {
                if (_volume != value) {
                    _volume = value;
                    OnPropertyChanged("Volume");
                }
            }
        }

        public decimal VolumeNormalized {
            get {
                return BulkUnitExt.NormalizedVolume(Volume, Unit, BulkConversionNotNull);
            }
        }

        public decimal VolumeNormalizedDisplay {
            get {
                if (Unit != BulkUnit.Item) {
                    return VolumeNormalized / ReferenceVolume;
                }
                return Volume;
            }
        }

        public BulkUnit Unit {
            get {
                return _unit;
            }
            set {
                if (value == _unit) {
                    return;
                }
                _unit = value;
                OnPropertyChanged("Unit");
            }
        }

        public bool Is1Kg {
            get {
                // 1000 g counts as 1 kg. 100 is not used because it would be shown as ml.
                if ((_unit == BulkUnit.Kg && _volume == 1) || (_unit == BulkUnit.G && _volume == ReferenceVolume)) {//cannot be 100, 100g = 100 ml which mean the ml would be displayes
                    return true;
                }
                return false;
            }
        }

        public bool Is1G {
            get {
                return (_unit == BulkUnit.G && _volume == 1);
            }
        }

        public bool Is1KgOr1G {
            get {
                return Is1Kg || Is1G;
            }
        }

        public bool IsBulkReference {
            get {
                if (_unit == BulkUnit.Item && _volume == 1) {
                    return true;
                }
                if (SaleByWeight && Is1KgOr1G) {
                    return true;
                }
                return false;
            }
        }

        public string SortByKey {
            get {
                if (Settings.GroupBy == GroupProductBy.Code) {
                    return Code + GetTitleNoExtra();
                }
                if (Settings.PrintBrand) {
                    return GetBrand() + GetTitleNoExtra();
                }
                return GetTitleNoExtra();
            }
        }

        public static Product GetBulkReference(IEnumerable<Product> products) {
            if (products == null) {
                return null;
            }
            var bulks = products.Where(pro => pro.IsBulkReference).ToList();
            if (!bulks.Any()) {
                return null;
            }
            if (bulks.Count == 1) {
                return bulks.FirstOrDefault();
            }
            return bulks.OrderByDescending(p => p.SaleByWeight).ThenBy(p => p.Price).FirstOrDefault();
        }

        public static void BulkMatrixConfigureMixed(IList<Product> products) {
            foreach (var groupByKey in products.GroupBy(p => p.GroupByKey)) {
                BulkMatrixConfigure(groupByKey.ToList());
            }
        }

        /// <summary>
        /// link all the product together to auto refill at vente, hide the reference when possible (se debarasser de l'inventaire via des multiple d'un vrac)
        /// </summary>
        public static Product BulkMatrixConfigure(IList<Product> products, bool createReferenceProductIfNotExisting = false) {
            // Chooses a reference product, at the risk of cloning and saving a new 1-unit product,
            // then links every size to refill from the reference or the default bulk purchase.
            if (products == null || (products.Count <= 1 && !createReferenceProductIfNotExisting)) {
                return null;
            }

            Product bulkReference = Product.GetBulkReference(products);
            if (bulkReference == null) {
                bulkReference = Product.GetBulkReference(DatabaseInterface.GetGroupOf(products.FirstOrDefault().GroupByKey, true));
                if (bulkReference == null) {
                    bulkReference = products.FirstOrDefault(p => p.Is1KgOr1G);
                    if (bulkReference != null) {
                        bulkReference.SaleByWeight = true;
                    } else if (createReferenceProductIfNotExisting) {
                        var productToUse = products.OrderByDescending(p => p.VolumeNormalized).FirstOrDefault();

                        bulkReference = Util.Clone(productToUse);
                        bulkReference.Id = 0;
                        bulkReference.Volume = 1;
                        bulkReference.BulkPurchase = false;
                        if (productToUse.Unit == BulkUnit.Item) {
                            bulkReference.Unit = BulkUnit.Item;
                            bulkReference.ReInventoryIdProduct = productToUse.Id;
                            // Example: a 12-item pack as source gives a reference of 1 item with
                            // ReInventoryQty 12.
                            bulkReference.ReInventoryQty = productToUse.VolumeNormalized / bulkReference.VolumeNormalized;
                        } else {
                            bulkReference.Unit = BulkUnit.Kg;
                            bulkReference.SaleByWeight = true;
                        }
                        bulkReference.Inventories = null;
                        bulkReference.CostMaterial = Math.Round((productToUse.CostMaterial / productToUse.VolumeNormalized) * bulkReference.VolumeNormalized, 2);
                        if (productToUse.Price > 0) {
                            bulkReference.Price = Math.Round((productToUse.Price / productToUse.VolumeNormalized) * bulkReference.VolumeNormalized, 2);
                        }
                        bulkReference.Save();
                        products.Add(bulkReference);
                    }
                }
            }

            var bulkPurchaseDefault = Product.GetBulkPurchaseDefault(products);
            if (bulkPurchaseDefault != null) {
                // Only sizes above the reference volume (over 1 kg or 1 L) are promoted to a bulk
                // purchase automatically.
                if (!bulkPurchaseDefault.BulkPurchase && bulkPurchaseDefault.VolumeNormalized > ReferenceVolume) {//more than 1kg or more than 1Lite
                    bulkPurchaseDefault.BulkPurchase = true;
                    bulkPurchaseDefault.BulkPurchaseDefault = true;
                }
            }
            var bulkProductsCanBePurchasedAtOnce = products.Where(p => p.BulkPurchase).ToArray();
            foreach (var p in bulkProductsCanBePurchasedAtOnce) {
                p.BulkCanRefill = new HashSet<int>();
                p.ReInventoryIdProduct = 0;
                p.ReInventoryQty = 0;
            }

            if (bulkReference != null) {
                bulkReference.BulkCanRefill = new HashSet<int>();
            }

            foreach (var product in products) {
                if (product.VolumeNormalized == 0) {
                    continue;
                }

                if (product.ReInventoryIdProduct != 0 && DatabaseInterface.LoadProduct(product.ReInventoryIdProduct) == null) {//deleted
                    product.ReInventoryIdProduct = 0;
                }
                if (product.BulkPurchase) {
                    product.ReInventoryIdProduct = 0;
                    product.ReInventoryQty = 0;
                    if (bulkReference != null) {
                        product.BulkConversion = bulkReference.BulkConversion;
                    }
                } else if (product.IsBulkReference) {
                    if (bulkPurchaseDefault != null) {
                        if (product.ReInventoryIdProduct == 0 || DatabaseInterface.LoadProduct(product.ReInventoryIdProduct).GroupByKeyOrId == product.GroupByKeyOrId) {
                            product.ReInventoryIdProduct = bulkPurchaseDefault.Id;
                            product.ReInventoryQty = Util.SafeDivision(bulkPurchaseDefault.VolumeNormalized, product.VolumeNormalized);
                            product.BulkReInventoryIdProducts = new HashSet<int>(bulkProductsCanBePurchasedAtOnce.Select(p => p.Id));
                        }
                    }

                    foreach (var p in bulkProductsCanBePurchasedAtOnce) {
                        p.BulkCanRefill.Add(product.Id);
                    }
                } else if (bulkPurchaseDefault == product) {
                    product.ReInventoryIdProduct = 0;
                } else {
                    if (bulkReference != null && bulkReference.Is1KgOr1G) {
                        product.ReInventoryIdProduct = bulkReference.Id;
                        product.ReInventoryQty = Util.SafeDivision(bulkReference.VolumeNormalized, product.VolumeNormalized);
                        product.BulkCanRefill = null;
                        bulkReference.BulkCanRefill.Add(product.Id);
                        foreach (var p in bulkProductsCanBePurchasedAtOnce) {
                            p.BulkCanRefill.Add(product.Id);
                        }

                        product.BulkConversion = bulkReference.BulkConversion;
                    } else if (product.Unit == BulkUnit.Item && product.Volume > 1 && bulkReference != null) {
                        product.ReInventoryIdProduct = bulkReference.Id;
                        product.ReInventoryQty = product.Volume;
                    } else {
                        if ((product.Unit == BulkUnit.Item || bulkReference == null) && bulkPurchaseDefault != null && bulkPurchaseDefault != product) {
                            product.ReInventoryIdProduct = bulkPurchaseDefault.Id;
                            product.ReInventoryQty = Util.SafeDivision(bulkPurchaseDefault.VolumeNormalized, product.VolumeNormalized);
                        } else {
                            product.ReInventoryIdProduct = 0;
                            product.ReInventoryQty = 0;
                        }
                    }
                }

            }

            return bulkReference;
        }

        /// <summary>
        /// The bulk product that is used for purchase default if 2 products are the same vrac
        /// </summary>
        public static Product GetBulkPurchaseDefault(IEnumerable<Product> products) {
            // Order of choice: an explicit default, then the single bulk purchase, then the
            // largest bulk purchase, then the largest product that is not a reference.
            return products.FirstOrDefault(p => p.BulkPurchaseDefault) ??
                (products.Where(p => p.BulkPurchase) is var bulksPurchase && bulksPurchase.Count() == 1 ? bulksPurchase.First() :
                (bulksPurchase.Count() > 1 ? bulksPurchase.OrderByDescending(p => p.VolumeNormalized).FirstOrDefault() :
                products.Where(p => !p.IsBulkReference).OrderByDescending(p => p.BulkPurchase).ThenByDescending(p => p.VolumeNormalized).FirstOrDefault()));
        }
        public bool CanBeAddToCartIfOutOfStock {
            get {
                if (!Active) {
                    return false;
                }

                switch (Type) {
                    case ProductType.NonInventoryProduct:
                        //OK to sell products that don't have negative inventory enabled
                        return true;
                    case ProductType.Event:
                        return false;
                    case ProductType.InventoryProduct:
                        if (IsPreOrderOrSoonAvailable && !HideIfOutOfStock) {
                            return !CannotBePreOrder;
                        }

                        if (Status == ProductStatus.SpecialOrder) {
                            return true;
                        }

                        if (HideIfOutOfStock || PriceLiquidation != 0 || Status == ProductStatus.Seasonal) {
                            return false;
                        }

                        if (!Settings.PreventAddToCartIfOutOfStock) {
                            return true;
                        }

                        return false;
                }

                return false;
            }
        }

        public void CleanupDeadAttributeValue() {
            if (AttributeValues != null) {
                foreach (var kv in AttributeValues.ToArray()) {

                    int idAttrib = kv.Key;
                    var attrib = Db.Attributs.Cache(idAttrib);
                    if (attrib == null || kv.Value == null) {
                        AttributeValues.Remove(idAttrib);
                        continue;
                    }
                    if (!attrib.IsYesOrNo) {
                        foreach (var idValue in kv.Value.ToArray()) {
                            if (attrib.GetValue(idValue) == null) {
                                kv.Value.Remove(idValue);
                                if (kv.Value.Count == 0) {
                                    AttributeValues.Remove(idAttrib);
                                }
                            }
                        }
                    }
                }
            }
        }

        public bool CanBeExported {
            get {
                return !string.IsNullOrWhiteSpace(DescriptionText) && CanBeViewOnline && DateFirstVisibleWeb != DateTime.MinValue;
            }
        }

        public string Description {
            get {
                string descriptionHtml = Translation.IsFrench ? (string.IsNullOrWhiteSpace(DescriptionFr) ? DescriptionEn : DescriptionFr) : (string.IsNullOrWhiteSpace(DescriptionEn) ? DescriptionFr : DescriptionEn);
                return UtilWeb.TextToHtml(descriptionHtml);
            }
        }

        public bool IsDeposit {
            get {
                return TaxCode == 'Z' && !IsTangible;
            }
        }

        /// <summary>
        /// Product unique code (not the bar-code)
        /// </summary>
        public string CodeOrBarcode {
            get {
                if (!string.IsNullOrEmpty(Code)) {
                    return Code;
                }
                if (!Settings.ProductCodeUsingBarCode) {
                    return null;
                }
                return BarCodeOrId;
            }
        }

        public Transaction TryCreateCreation(int idStore, int quantity, out string error) {
            error = null;
            var tr = new Transaction();
            tr.IdStore = idStore;
            tr.Type = TransactionType.Creativity;
            tr.Lines = new List<TransactionLine>();
            tr.Lines.Add(new TransactionLine() { Desc = this.Title, Qty = -quantity, IdProduct = this.Id, ProductCode = this.Code });
            foreach (var sub in SubItems) {
                var sp = DatabaseInterface.LoadProduct(sub.Key);
                if (sp == null) {
                    error = string.Format("Un des sous produits #{0} a été effacé!", sub.Key);
                    return null;
                }
                decimal qtyRequired = quantity * sub.Value;
                if (sp.Type != ProductType.NonInventoryProduct) {
                    var qtyInStock = sp.GetInStockOrCanBeCreated(idStore);
                    if (qtyInStock < qtyRequired) {
                        error = "Un composante " + sp.TitleFull + " n'a pas suffisant d'inventaire " + Util.DecimalToString(qtyInStock, false) + " vs " + Util.DecimalToString(qtyRequired, false);
                        return null;
                    }
                }
                tr.Lines.Add(new TransactionLine() { Desc = sp.Title, Qty = qtyRequired, IdProduct = sp.Id, ProductCode = sp.Code });
            }

            return tr;
        }

        /// <summary>
        /// Number of kits the sub-items allow, the lowest of stock ÷ quantity per kit. Example:
        /// stock 10 and 2 per kit gives 5. Sub-items that no longer exist are removed from
        /// SubItems.
        /// </summary>
        public decimal _MaxQtyOrderedOnlineForSubItems(Func<Product, decimal> calculateInStock) {
            if (SubItems == null) {
                return 0;
            }

            decimal qtyOrdered = decimal.MaxValue;
            List<int> productToRemove = null;
            foreach (var idSubItem in SubItems) {
                var subProduct = DatabaseInterface.LoadProduct(idSubItem.Key);
                if (subProduct == null) {
                    if (productToRemove == null) {
                        productToRemove = new List<int>();
                    }
                    productToRemove.Add(idSubItem.Key);
                } else if (subProduct.Type == ProductType.InventoryProduct) {
                    decimal qtyAtVendor = calculateInStock(subProduct);
                    if (qtyAtVendor == 0) {
                        return decimal.Zero;
                    }

                    decimal maxQty = Util.SafeDivision(qtyAtVendor, idSubItem.Value);
                    qtyOrdered = Math.Min(qtyOrdered, maxQty);
                }
            }

            if (productToRemove != null) {//deleted product in subitems, remove.
                foreach (var idProd in productToRemove) {
                    SubItems.Remove(idProd);
                }
            }

            if (qtyOrdered == decimal.MaxValue || qtyOrdered < 0) {
                return 0;
            }

            return qtyOrdered;
        }

        public void CopyAttribValuePreComputed(IList<Product> multipleProducts) {
            if (multipleProducts == null || multipleProducts.Count == 0) {
                return;
            }

            var attribValues = new ListDictionary<int, HashSet<ushort>>();
            var urlCandidates = new List<IdAttributValue>();
            foreach (var product in multipleProducts) {
                foreach (var attributAndValue in product.AttribsValuesComplete()) {
                    var attrib = Db.Attributs.Get(attributAndValue.Key);
                    if (attrib != null) {
                        Util.AddToDictionaryEntry<int, ushort>(attribValues, attributAndValue.Key, attributAndValue.Value);
                        if (attrib.ExcludeGrouping && attributAndValue.Value.Count == 1) {
                            urlCandidates.Add(new IdAttributValue(attributAndValue.Key, attributAndValue.Value.First()));
                        }
                    }
                }
            }

            foreach (var candidate in urlCandidates) {
                if (multipleProducts.All(p => p.GetAttribValues(candidate.IdAttribut)?.Contains(candidate.Value) ?? false)) {
                    _combineUrl = candidate;
                    break;
                }
            }

            ProductCachingAttributs.InstanceFromDb(Db).SetToCaching(this, attribValues);
        }

        public void SuspendEvents() {
            _isEventsSuspended = true;
        }

        public void ResumeEvents() {
            _isEventsSuspended = false;
        }

        public static Product SecurityDeposit {
            get {
                return _securityDeposit ?? (_securityDeposit = Cache(SecurityDepositCode));
            }
        }

        public IList<Product> GetProductsSameGroup() {
            var groupByKey = GroupByKey;
            if (string.IsNullOrWhiteSpace(groupByKey)) {
                return null;
            }
            if (Db != null) {
                var products = Db.Products.GetProductsSameGroup(groupByKey);
                if (products == null) {
                    return null;
                }
                return products.Cast<Product>().ToList();
            }
            return DatabaseInterface.GetGroupOf(groupByKey, false);
        }

        public static long LastUpdate { get; set; }

        [JsonProperty()]
        public Dictionary<string, string> Attributes {
            get {
                var attributes = new Dictionary<string, string>();
                foreach (var attrib in DatabaseInterface.Attributs.OrderBy(a => a.DisplayOrder)) {
                    var values = GetAttribValuesComplete(attrib);
                    if (values != null) {
                        attributes[attrib.Name] = attrib.GetValueStr(values, null);
                    }
                }
                if (attributes.Count == 0) {
                    return null;
                }
                return attributes;
            }
        }

        public string AvailabilityTag {
            get {
                string availability;
                if (IsInStock(null)) {
                    availability = "InStock";
                } else if (IsPreOrderOrSoonAvailable) {
                    availability = "PreOrder";
                } else if (!CanBeViewOnline) {
                    availability = "Discontinued";
                } else {
                    availability = "OutOfStock";
                }
                return "http://schema.org/" + availability;
            }
        }

        public bool NotInUseAnymore {
            get {
                if (Type == ProductType.NonInventoryProduct) {
                    return false;
                }
                if (Inventories != null) {
                    foreach (var inv in Inventories.Values) {
                        if (inv.Qty > 0 || inv.QtyInProcess > 0 || inv.QtyOrdered > 0 || inv.QtyReserved > 0) {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        public bool CanBeAddedToCart(InternetOrder order) {
            if (IsCombine) {
                return false;
            }
            if (!CanBeViewOnline) {
                return false;
            }
            if (Status == ProductStatus.NotForSale) {
                return false;
            }
            if (Type == ProductType.Event) {
                if (AvailableAt < DateTime.Today) {
                    return false;
                }
                return IsInStock(order);
            }
            if (CanBeAddToCartIfOutOfStock) {
                return true;
            }
            if (IsPreOrderOrSoonAvailable) {
                return true;
            }
            if (!Settings.PickStoreEnable || Settings.PickStoreCanOrderIfNotInSelectedStore) {
                return IsInStock(null);
            }
            return IsInStock(order);
        }

        public bool IsInStock(InternetOrder order) {
            if (Type == ProductType.NonInventoryProduct) {
                return true;
            }
            if (order != null && order.IdStore != 0) {
                return QtyAvailableOnline(order.IdStore) > 0;
            }
            foreach (var store in DatabaseInterface.StoreOnlineThatShipOrPickup(order)) {
                if (QtyAvailableOnline(store.Id) >= 1) {
                    return true;
                }
            }
            // With no order, or a store not visible online, it falls back to the total stock
            // across all stores.
            if (order == null || (order.IdStore != 0 && !(Db.Stores.Get(order.IdStore)?.VisibleOnline ?? false))) {
                return InStock > 0;
            }
            if (IsCreation && SubItems != null) {
                foreach (var subItem in SubItems) {
                    if (Cache(subItem.Key)?.IsInStock(order) == false) {
                        return false;
                    }
                }
            }
            return false;
        }

        public decimal MaxQtyOrderedOnline(InternetOrder order, out bool alwaysAvailable) {
            if (Status == ProductStatus.Inactive) {
                alwaysAvailable = false;
                return decimal.Zero;
            }
            if (!Settings.PreventAddToCartIfOutOfStock && MaxQtyPerClient > 0) {
                alwaysAvailable = false;
                return MaxQtyPerClient;
            }
            if (IsPreOrderOrSoonAvailable) {
                if (Settings.PreventAddToCartIfOutOfStock) {
                    alwaysAvailable = false;
                    var qtyOrdered = GetQtyOrderedTotal();
                    if (qtyOrdered == 0) {
                        alwaysAvailable = true;
                        return decimal.Zero;
                    }
                    return qtyOrdered - GetInventoryForStoreOrAllStores(order?.IdStore ?? 0).QtyReserved;
                }
                alwaysAvailable = !CannotBePreOrder;
                return decimal.Zero;
            }
            if (Status == ProductStatus.SpecialOrder || Type == ProductType.NonInventoryProduct) {
                alwaysAvailable = true;
                return decimal.Zero;
            }
            alwaysAvailable = false;
            var qty = Math.Max(Math.Max(InStockOrTransfer(order), InStockOrCanBeCreatedOnline(order)), decimal.Zero);
            if (IsCreation && SubItems != null) {
                qty += MaxQtyOrderedOnlineForSubItems(order);
            }
            if (MaxQtyPerClient > 0 && MaxQtyPerClient < qty) {
                qty = MaxQtyPerClient;
            }
            return qty;
        }

        public decimal MaxQtyOrderedOnlineForSubItems(InternetOrder order) {
            return _MaxQtyOrderedOnlineForSubItems(p => {
                bool alwaysAvailable;
                return p.MaxQtyOrderedOnline(order, out alwaysAvailable);
            });
        }

        public decimal InStockOrTransfer(InternetOrder order) {
            if (Inventories == null) {
                return decimal.Zero;
            }
            decimal sum = decimal.Zero;
            foreach (var store in DatabaseInterface.GetActiveStoresOnline(order)) {
                sum += QtyAvailableOnline(store.Id);
            }
            return sum;
        }

        public string TitleFull {
            get {
                return GetTitleFull(null);
            }
        }

        public string Title {
            get {
                return GetTitle(Translation.Lang);
            }
        }

        public string TitleWeb {
            get {
                var format = Settings.ProductTitleWeb;
                if (format == DisplayTitleFormat.Default) {
                    return Title;
                }
                return GetTitle(format, null, null);
            }
        }

        public Product GetTemplate() {
            var groupByKey = GroupByKeyOnline;
            if (string.IsNullOrWhiteSpace(groupByKey)) {
                return this;
            }
            var productsSameGroup = Db.Products.GetProductsSameGroup(groupByKey);
            if (productsSameGroup == null || productsSameGroup.Count <= 1) {
                return this;
            }
            var searchResult = new WebSite.SearchResult(null, 0);
            foreach (Product product in productsSameGroup) {
                if (product.Status != ProductStatus.NotForSale) {
                    searchResult.AddProduct(product);
                }
            }
            var template = searchResult.Pro;
            template.PictureId = PictureId;
            return template;
        }

        public decimal CostTotal {
            get {
                return CostMaterial + CostTransport + CostCustoms + CostBuild + CostLabor;
            }
        }

        public void ResetCaching() {
            lock (_syncCaching) {
                _idCategoriesComplete = null;
                _idCategoryDefaultComplete = null;
                _idCategoriesPrincipalComplete = null;
                _keywordsDescription = null;
                _keywordsTitleCode = null;
                _keywordsCategoryBrand = null;
                _titleExtraCachingFr = _titleExtraCachingEn = null;
                _barcodeParsed = null;
                ProductCachingAttributs.InstanceFromDb(Db).ReportObjectChange((IStandardObject)this);
            }
        }

        public static string PicturePath(int pictureId, string prefix = null) {
            return HostingEnvironment.MapPath(PictureRelativePath(pictureId, prefix));
        }

        public static string PictureRelativePath(int pictureId, string prefix = null) {
            if (prefix != null && prefix.Length > 10) {
                prefix = null;
            }
            var sb = new StringBuilder("/i/");
            if (prefix == "t1000" || prefix == "full") {
                prefix = null;
            }
            // Pictures are kept in folders of 1000. Example: id 12345 gives /i/12000/12345.jpg, or
            // /i/t300-12000/12345.jpg with a prefix.
            sb.AppendFormat("{1}{0}", pictureId / 1000 * 1000, string.IsNullOrWhiteSpace(prefix) ? null : prefix + "-");
            sb.Append(string.Format("/{0}.jpg", pictureId));
            return sb.ToString();
        }

        public IEnumerable<int> PicturesIncludingCategories {
            get {
                List<int> photoList = new List<int>();
                if (PictureId != 0) {
                    photoList.Add(PictureId);
                }
                if (PicturesSecondary != null) {
                    photoList.AddRange(PicturesSecondary);
                }
                if (AttributeValues != null) {
                    foreach (var attribAndValue in AttributeValues) {
                        Attribut attrib = Db.Attributs.Cache(attribAndValue.Key);
                        if (attrib != null && attrib.IncludeImageWithProduct) {
                            foreach (ushort value in attribAndValue.Value) {
                                int? idImage = attrib.GetValue(value)?.IdImage;
                                if (idImage.HasValue && idImage.Value != 0) {
                                    if (attrib.IsMatrix && Id > 0) {
                                        photoList.Insert(0, idImage.Value);
                                    } else {
                                        photoList.Add(idImage.Value);
                                    }
                                }
                            }
                        }
                    }
                }
                return photoList.Union(PhotosInherited);
            }
        }

        [Obsolete]
        public static string RenderImages(IEnumerable<int> images, string description) {
            if (images == null || !images.Any()) {
                return null;
            }
            var sb = new StringBuilder("<div id=divImages>");
            string extraAttributes = null;
            var settings = Pos.Shared.Settings.Current;
            sb.AppendFormat("<div id=divPrimary><img id=imgPicturePrimary itemprop=image src=\"{0}\" {1} alt=\"{2}\" srcset=\"{3}\" />",
                PhotoExt.GetPictureUrl(settings, images.First(), description, false, 0, default(ImageExtension)),
                extraAttributes,
                HttpUtility.HtmlEncode(description),
                PhotoExt.GetPictureUrlFullSize(settings, images.First(), default(ImageExtension)));
            sb.Append("</div>");
            if (images.Count() > 1) {
                sb.Append("<div class=PDThumbs>");
                int index = 0;
                foreach (int image in images) {
                    string cssClass = "PDThum";
                    index++;
                    if (index % 3 == 1) {
                        cssClass = "\"PDThum PFirst\"";
                    } else if (index % 3 == 0) {
                        cssClass = "\"PDThum PLast\"";
                    }
                    sb.Append(string.Format("<img class={0} src=\"{1}?size={2}\" alt=\"{3}\" data-srcset=\"{4}\" />",
                        cssClass,
                        PhotoExt.GetPictureUrl(settings, image, description, false, 0, default(ImageExtension)),
                        settings.DisplayProductPrimaryImageSize,
                        HttpUtility.HtmlEncode(description),
                        PhotoExt.GetPictureUrlFullSize(settings, image, default(ImageExtension))));
                }
                sb.Append("</div>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        public string GetPictureHtml(int maxWidth, int maxHeight) {
            if (HasPicture) {
                return string.Format("<img src=\"{0}\" style=\"max-width:{1}px;max-height:{2}px\" title=\"{3}\" border=0 />", GetPictureUrl(maxWidth), maxWidth, maxHeight, HttpUtility.HtmlEncode(Title));
            }
            return string.Format("<img src=\"{0}\" style=\"max-width:{1}px;max-height:{2}px\" />", PhotoNa, maxWidth, maxHeight);
        }

        public string GetThumbnail(int maxWidth = 0, string cssClass = null) {
            return GetThumbnail(cssClass, maxWidth, maxWidth);
        }

        public string GetThumbnail(string cssClass, int maxWidth = 0, int maxHeight = 0) {
            string style = "";
            if (maxWidth != 0) {
                style = string.Format("style=\"max-width:{0}px;max-height:{1}px\"", maxWidth, maxHeight);
            }
            string classAttribute = null;
            if (!string.IsNullOrWhiteSpace(cssClass)) {
                classAttribute = "class=\"" + cssClass + "\"";
            }
            return string.Format("<img src=\"{0}\" {1} {3} title=\"{2}\" border=0 />", GetPictureUrl(maxWidth), style, HttpUtility.HtmlEncode(Title), classAttribute);
        }

        public string GetPriceHtml(Promotion promo = null, string cssClass = "product-price") {
            var sb = new StringBuilder();
            sb.Append("<div class=\"" + cssClass + "\" itemprop=\"offers\" itemscope itemtype=\"http://schema.org/Offer\"><meta itemprop=\"priceCurrency\" content=\"CAD\" />");
            if (promo != null) {
                sb.AppendFormat("<del>{0:c}</del> <span class=\"discount\" itemprop=\"price\" content=\"{1}\">{1:c} CAD</span>", Price, Price - promo.RebateAmount(this));
            } else if (Price != 0) {
                sb.AppendFormat("<span itemprop=\"price\" content=\"{0}\">{0:c} {1}</span>", Price, CurrencyTag);
            }
            if (ShippingCost > 0) {
                sb.AppendFormat(" <span class=\"PExtraShipping\" title=\"{1}\">+{0:c} {2}</span>", ShippingCost, string.Format(Translation.GetText("CartExtraShippingFees"), ShippingCost), CurrencyTag);
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        public string GetUrl(string lang = null) {
            if (lang == null) {
                lang = Translation.Lang;
            }
            if (IsCombine) {
                var url = GetUrlTemplate(lang);
                if (_combineUrl != null) {
                    var attrib = Db.Attributs.Cache(_combineUrl.IdAttribut);
                    if (attrib != null) {
                        url = url + "?" + HttpUtility.UrlEncode(attrib.Name) + "=" + HttpUtility.UrlEncode(attrib.GetValueStr(_combineUrl.Value, null));
                    }
                }
                return url;
            }
            var seoUrl = SeoUrl[lang];
            if (seoUrl != null) {
                return "/" + seoUrl;
            }
            return "/" + lang + "/" + (Translation.IsEnglish(lang) ? "Product-" : "Produit-") + string.Format("{0}-{1}", Id, Util.CleanString(GetTitle(Settings.ProductTitleWeb, null, lang)));
        }

        public string GetFullUrl() {
            return Settings.WebSite + GetUrl();
        }

        [Obsolete]
        public string RenderImages() {
            return RenderImages(PicturesIncludingCategories, Title);
        }

        public string GetInventoryHtmlForAllStores() {
            if (Type == ProductType.NonInventoryProduct) {
                return null;
            }
            var sb = new StringBuilder();
            foreach (var store in DatabaseInterface.GetActiveStoresOnline(WebSite.SessionVariable.CurrentOrder)) {
                var inv = GetInventoryForStore(store.Id);
                sb.Append(Environment.NewLine);
                sb.AppendFormat("{0}: {1}", store.Name, Util.DecimalToString(Math.Max(decimal.Zero, inv.InStock - inv.QtyInTransfer), false));
                if (inv.QtyInTransfer > 0) {
                    sb.AppendFormat(" + {0}", Util.DecimalToString(inv.QtyInTransfer, false));
                }
            }
            return sb.ToString();
        }

        public static void CacheRemove(int id) {
            HttpRuntime.Cache.Remove(CachePrefix + id);
            Product removed;
            _AllWebSiteDictionary?.TryRemove(id, out removed);
        }

        public static void CacheChangeProductModified(Product oldProduct, Product newProduct) {
            if (oldProduct.Active != newProduct.Active
                || oldProduct.NotDisplayWebSite != newProduct.NotDisplayWebSite
                || oldProduct.NotDisplayAsNew != newProduct.NotDisplayAsNew
                || oldProduct.DateCreated > newProduct.DateCreated
                || (oldProduct.IdCategories.Count == 0 && newProduct.IdCategories.Count > 0)
                || oldProduct.PictureId != newProduct.PictureId) {
                FlushNewProduct();
            }
        }

        public static Product Cache(int id) {
            if (id == 0) {
                return null;
            }
            Product product = null;
            _AllWebSiteDictionary?.TryGetValue(id, out product);
            if (product == null) {
                var key = CachePrefix + id;
                product = HttpRuntime.Cache.Get(key) as Product;
                if (product == null) {
                    product = Load(id);
                    if (product != null) {
                        CacheAdd(product);
                    }
                }
            }
            return product;
        }

        public static void CacheAdd(Product product) {
            HttpRuntime.Cache.Insert(CachePrefix + product.Id, product, null, DateTime.UtcNow.AddSeconds(600), System.Web.Caching.Cache.NoSlidingExpiration);
        }

        public static Product Cache(string productCode) {
            if (string.IsNullOrWhiteSpace(productCode)) {
                return null;
            }
            using (var cn = WebSite.Sql.GetConnection(null)) {
                using (var cmd = new SqlCommand("select top 1 data from Products (nolock) where Code = @pCode", cn)) {
                    cmd.Parameters.Add("@pCode", SqlDbType.NVarChar).Value = WebSite.Sql.ToDbNull(productCode, CodeMaxLength);
                    using (var reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            object data = reader[0];
                            if (data == null || data == DBNull.Value) {
                                return null;
                            }
                            return Deserialize((byte[])data);
                        }
                        return null;
                    }
                }
            }
        }

        static Product Load(int id) {
            if (id <= 0) {
                return null;
            }
            using (var cn = WebSite.Sql.GetConnection(null)) {
                using (var cmd = new SqlCommand("select top 1 data from Products (nolock) where id = @pid", cn)) {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;
                    using (var reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            object data = reader[0];
                            if (data == null || data == DBNull.Value) {
                                return null;
                            }
                            return Deserialize((byte[])data);
                        }
                    }
                }
            }
            return null;
        }

        public bool IsNewProduct() {
            if (Id == 0) {
                return false;
            }
            // Locks on a string constant. The set is rebuilt only after FlushNewProduct or when
            // the cache expires.
            lock (CacheProductNew) {
                var idsNewProducts = (HashSet<int>)HttpRuntime.Cache[CacheProductNew];
                if (idsNewProducts == null) {
                    idsNewProducts = new HashSet<int>();
                    if (Settings.NewProductNbWeeks > 0) {
                        int nbDays = 7 * Settings.NewProductNbWeeks;
                        foreach (var product in AllWebSite().Where(p => !p.NotDisplayAsNew && p.DateFirstVisibleWeb.AddDays(nbDays) >= DateTime.Today)) {
                            idsNewProducts.Add(product.Id);
                        }
                        idsNewProducts.TrimExcess();
                    }
                    HttpRuntime.Cache[CacheProductNew] = idsNewProducts;
                }
                return idsNewProducts.Contains(Id);
            }
        }

        public static void FlushNewProduct() {
            HttpRuntime.Cache.Remove(CacheProductNew);
        }

        public bool Delete() {
            if (Id == 0) {
                return false;
            }
            return Delete(Id);
        }

        public static bool Delete(int idProduct) {
            var product = Cache(idProduct);
            if (product != null) {
                if (!product.CanProductCodeBeRenameOrDelete()) {
                    throw new OblelorException("Ce produit ne peux pas être effacé");
                }
                using (var cn = WebSite.Sql.GetConnection(null)) {
                    var cmd = new SqlCommand("delete from Products where id = @pId", cn);
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = idProduct;
                    cmd.ExecuteNonQuery();
                    WebSite.Deleted<Product>.DeleteObject<Product>(product, null);
                }
                CacheRemove(idProduct);
                return true;
            }
            return false;
        }

        public bool ShouldBeDesactivate() {
            if (Type == ProductType.NonInventoryProduct || !IsLiquidation) {
                return false;
            }
            return !Settings.IsInventoryModeInAnyStore && HasNoInventoryOrReservations && DateSales != DateTime.MinValue;
        }

        void BeforeSavingSanityCheck() {
            if (DateCreated == DateTime.MinValue) {
                DateCreated = UtilWeb.GetCurrentDate();
            }
            if (ShouldBeDesactivate()) {
                Status = ProductStatus.Inactive;
            } else if (Type == ProductType.InventoryProduct && Status == ProductStatus.Inactive && InStock > 0) {
                Status = ProductStatus.Active;
            }
            if (Type == ProductType.Event) {
                ShippingCost = ShippingFree;
                IsTangible = false;
            }
            if (_idCategories != null) {
                foreach (int idCategory in _idCategories.ToList()) {
                    if (Db.Categories.Get(idCategory) == null) {
                        _idCategories.Remove(idCategory);
                    }
                }
            }
            Code = Util.TrimOrNull(Code);
            CodeSupplier = Util.TrimOrNull(CodeSupplier);
            Barcodes = Util.TrimOrNull(Barcodes);
            TitleFr = Util.TrimOrNull(TitleFr);
            TitleEn = Util.TrimOrNull(TitleEn);
        }

        public int Save(SqlConnection cnTransaction = null, SqlTransaction trans = null) {
            BeforeSavingSanityCheck();
            ResetCaching();
            return Db.Products.Save((IProduct)this, cnTransaction, trans);
        }

        /// <summary>
        /// Returns false when this is the last product holding the gift card or note code. That
        /// blocks renaming or deleting it.
        /// </summary>
        bool CanProductCodeBeRenameOrDelete() {
            if (Id == 0) {
                return true;
            }
            string codeInDb;
            using (var cn = WebSite.Sql.GetConnection(null)) {
                using (var cmd = new SqlCommand("select code from products (nolock) where id = @pId", cn)) {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                    codeInDb = WebSite.Sql.DbNullToString(cmd.ExecuteScalar());
                }
            }
            if (string.IsNullOrWhiteSpace(codeInDb)) {
                return true;
            }
            if (codeInDb.Equals(GiftCardCode, StringComparison.CurrentCultureIgnoreCase) || codeInDb.Equals(NoteCode, StringComparison.CurrentCultureIgnoreCase)) {
                using (var cn = WebSite.Sql.GetConnection(null)) {
                    using (IDbCommand cmd = WebSite.Sql.CreateCommand(cn, "select count(id) from products  (nolock) where code = @pCode")) {
                        WebSite.Sql.AddParameter(cmd, "@pCode", codeInDb);
                        if (WebSite.Sql.DbNullToInt(cmd.ExecuteScalar()) == 1) {
                            Code = codeInDb;
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A new product gets its id from an empty row insert first, so the serialized data saved
        /// afterwards already contains the id.
        /// </summary>
        public int SaveSqlServer(SqlConnection cnTransaction = null, SqlTransaction trans = null) {
            if (Id == 0) {
                using (var cn = WebSite.Sql.GetConnection(null)) {
                    var cmd = new SqlCommand("insert into Products (data) values (null); select @@identity", cn);
                    Id = WebSite.Sql.DbNullToInt(cmd.ExecuteScalar());
                }
            }
            if (IdCategoryBrand != 0) {
                var brand = CategoryBrand;
                if (brand == null || brand.Type != CategoryType.Brand) {
                    IdCategoryBrand = 0;
                }
            }
            if (TypeInt == 0) {
                Type = ProductType.InventoryProduct;
            }
            CleanupDeadAttributeValue();
            if (ReInventoryIdProduct != 0 && Cache(ReInventoryIdProduct) == null) {
                ReInventoryIdProduct = 0;
            }
            // Called for its side effect: it restores a gift card or note code when only one
            // product in the database still holds it.
            CanProductCodeBeRenameOrDelete();
            _SaveUpdateInternal(cnTransaction, trans);
            // Read before ResetCaching so the same visibility value updates the group index and
            // the web dictionary.
            bool canBeViewOnline = CanBeViewOnline;
            ResetCaching();
            UpdateGroupByKey(this, canBeViewOnline);
            if (canBeViewOnline) {
                if (DateFirstVisibleWeb == DateTime.MinValue) {
                    DateFirstVisibleWeb = DateTime.Now;
                    FlushNewProduct();
                }
                _AllWebSiteDictionary?.AddOrUpdate(Id, this, (id, old) => this);
            } else {
                Product removed;
                _AllWebSiteDictionary?.TryRemove(Id, out removed);
            }
            Promotion.CacheVersion++;
            LastUpdate = WebSite.CommunicationServer.Current.Broadcast((IProtoBufSerializable)this);
            return Id;
        }

        void _SaveUpdateInternal(SqlConnection cnTransaction = null, SqlTransaction trans = null) {
            SqlConnection cn = cnTransaction;
            if (cnTransaction == null) {
                cn = WebSite.Sql.GetConnection(null);
            }
            try {
                var cmd = new SqlCommand("update Products set data = @pdata, idBrand = @pIdBrand, code = @pCode where id = @pid", cn) { Transaction = trans };
                cmd.Parameters.Add("@pdata", SqlDbType.VarBinary).Value = Serialized();
                cmd.Parameters.Add("@pIdBrand", SqlDbType.Int).Value = WebSite.Sql.ToDbNull(IdCategoryBrand);
                cmd.Parameters.Add("@pCode", SqlDbType.NVarChar, CodeMaxLength).Value = WebSite.Sql.ToDbNull(Code, CodeMaxLength);
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                cmd.ExecuteNonQuery();
            } finally {
                if (cnTransaction == null) {
                    cn.Dispose();
                }
            }
        }

        /// <summary>
        /// Always contains the root category 1, every parent of each category, the default category
        /// and the brand. The result is cached until ResetCaching.
        /// </summary>
        public HashSet<int> IdCategoriesComplete {
            get {
                lock (_syncCaching) {
                    if (_idCategoriesComplete == null) {
                        var idCategories = new HashSet<int>();
                        idCategories.Add(1);
                        try {
                            foreach (int idCategory in IdCategories) {
                                var category = Db.Categories.Get(idCategory);
                                if (category != null) {
                                    idCategories.Add(idCategory);
                                    idCategories.UnionWith(category.IdCategoryParents);
                                }
                            }
                        } catch (Exception ex) {
                            global::ExceptionLog.Log("Error while getting IdCategoryParents for Product " + Id, ex);
                        }
                        if (IdCategoryDefault != 0 && idCategories.Add(IdCategoryDefault)) {
                            var categoryDefault = Db.Categories.Get(IdCategoryDefault);
                            if (categoryDefault != null) {
                                idCategories.UnionWith(categoryDefault.IdCategoryParents);
                            }
                        }
                        if (IdCategoryBrand != 0) {
                            idCategories.Add(IdCategoryBrand);
                        }
                        _idCategoriesComplete = idCategories;
                    }
                    return _idCategoriesComplete;
                }
            }
        }

        public IEnumerable<int> IdCategoriesPrincipalComplete {
            get {
                lock (_syncCaching) {
                    if (_idCategoriesPrincipalComplete == null) {
                        var idCategories = new HashSet<int>();
                        var categoryDefault = Db.Categories.Get(IdCategoryDefault);
                        if (categoryDefault != null) {
                            idCategories.Add(IdCategoryDefault);
                            idCategories.UnionWith(categoryDefault.IdCategoryParents);
                        }
                        _idCategoriesPrincipalComplete = idCategories;
                    }
                    return _idCategoriesPrincipalComplete;
                }
            }
        }

        public HashSet<int> IdCategoryDefaultComplete {
            get {
                lock (_syncCaching) {
                    if (_idCategoryDefaultComplete == null) {
                        var idCategories = new HashSet<int>();
                        if (IdCategoryBrand > 1) {
                            idCategories.Add(IdCategoryBrand);
                        }
                        if (IdCategoryDefault != 0) {
                            idCategories.Add(IdCategoryDefault);
                            var categoryDefault = Db.Categories.Get(IdCategoryDefault);
                            if (categoryDefault != null) {
                                idCategories.UnionWith(categoryDefault.IdCategoryParents);
                            }
                        }
                        _idCategoryDefaultComplete = idCategories;
                    }
                    return _idCategoryDefaultComplete;
                }
            }
        }

        public static IEnumerable<Product> AllWebSite() {
            return AllWebSiteDictionary().Values;
        }

        public static void UpdateGroupByKey(Product pro, bool? canBeViewOnlinePrecalculated = null) {
            if (IndexProductByKey == null) {
                return;
            }
            if ((canBeViewOnlinePrecalculated ?? pro.CanBeViewOnline) || pro.IsBulkReference || pro.BulkPurchase) {
                var groupByKey = pro.GroupByKey;
                if (!string.IsNullOrWhiteSpace(groupByKey)) {
                    HashSet<int> idProducts;
                    if (!IndexProductByKey.TryGetValue(groupByKey, out idProducts)) {
                        idProducts = new HashSet<int>();
                        IndexProductByKey[groupByKey] = idProducts;
                    }
                    idProducts.Add(pro.Id);
                }
            }
        }

        public static ConcurrentDictionary<int, Product> AllWebSiteDictionary(bool allProducts = false) {
            // Waits at most 30 seconds for the lock. If it times out, the current dictionary,
            // which can be null, is returned without a rebuild.
            if ((_AllWebSiteDictionary == null || allProducts) && Monitor.TryEnter(CacheProductWebSite, 30000)) {
                try {
                    if (_AllWebSiteDictionary == null || allProducts) {
                        var dictionary = new ConcurrentDictionary<int, Product>();
                        var products = FindAll();
                        IndexProductByKey = new Dictionary<string, HashSet<int>>();
                        foreach (var product in products) {
                            bool canBeViewOnline = product.CanBeViewOnline;
                            if (canBeViewOnline && product.DateFirstVisibleWeb == DateTime.MinValue) {
                                product.DateFirstVisibleWeb = DateTime.Now;
                                // Saving while the full list is built writes the first date a
                                // product was seen online.
                                product.Save();
                            }
                            // Bulk references and bulk purchases are indexed by group even when
                            // hidden, because refills look them up by group key.
                            if (allProducts || canBeViewOnline || product.IsBulkReference || product.BulkPurchase) {
                                if (canBeViewOnline) {
                                    dictionary.TryAdd(product.Id, product);
                                }
                                UpdateGroupByKey(product, canBeViewOnline);
                            }
                        }
                        _AllWebSiteDictionary = dictionary;
                    }
                } catch (Exception ex) {
                    global::ExceptionLog.Log("Failed to load AllWebSiteDictionary", ex);
                } finally {
                    Monitor.Exit(CacheProductWebSite);
                }
            }
            return _AllWebSiteDictionary;
        }

        public static void CacheRemoveAll() {
            _AllWebSiteDictionary = null;
        }

        public void CopyDataFrom(Product product) {
            _CopyDataFrom(product, false);
        }

        public static int GetCount() {
            return WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar("select count(id) from Products"));
        }

        public static IEnumerable<Product> FindByCode(string code) {
            return FindAll().Where(p => string.Equals(p.Code, code, StringComparison.CurrentCultureIgnoreCase));
        }

        public static List<Product> FindAll(bool clearCache = false) {
            string cacheKey = "ProductFindAll";
            List<Product> products;
            if (clearCache) {
                HttpRuntime.Cache.Remove(cacheKey);
            } else {
                products = HttpRuntime.Cache[cacheKey] as List<Product>;
                if (products != null) {
                    return products;
                }
            }
            products = new List<Product>();
            using (var cn = WebSite.Sql.GetConnection(null)) {
                var cmd = new SqlCommand("select data,id from Products (nolock) order by id", cn);
                var reader = cmd.ExecuteReader();
                while (reader.Read()) {
                    object data = reader[0];
                    if (data != null && data != DBNull.Value) {
                        int id = WebSite.Sql.DbNullToInt(reader[1]);
                        Product product = null;
                        _AllWebSiteDictionary?.TryGetValue(id, out product);
                        if (product == null) {
                            product = Deserialize((byte[])data);
                            CacheAdd(product);
                        }
                        // Rows whose serialized id is 0 take the row id and are saved again right
                        // away.
                        if (product.Id == 0) {
                            product.Id = id;
                            product.Save();
                        }
                        products.Add(product);
                    }
                }
            }
            // The full list is cached only 20 seconds.
            HttpRuntime.Cache.Add(cacheKey, products, null, DateTime.Now.AddSeconds(20), TimeSpan.Zero, CacheItemPriority.BelowNormal, CacheRemoveCallback);
            return products;
        }

        static void CacheRemoveCallback(string key, object value, CacheItemRemovedReason reason) {
        }

        public string GetLink(string linkHtml) {
            return string.Format("<a href=\"{0}\">{1}</a>", GetUrl(), linkHtml);
        }

        public Tax GetTax() {
            return Tax.Cache(TaxCodeNotNull);
        }

        public string ToString(string format, IFormatProvider formatProvider) {
            if (format == null) {
                return ToString();
            }
            var parts = format.Split('|');
            if (parts.Any()) {
                switch (parts[0]) {
                    case "a":
                        if (parts.Length >= 4) {
                            int idAttribut = Util.StrToInt(parts[1], 0);
                            if (idAttribut != 0) {
                                var attrib = Db.Attributs.Cache(idAttribut);
                                if (IsAttributSetOrInherited(attrib, (ushort)Util.StrToInt(parts[2], 0))) {
                                    return parts[3];
                                }
                            }
                        }
                        break;
                    case "InStock":
                        if (parts.Length >= 2 && IsInStock(null)) {
                            return parts[1];
                        }
                        break;
                    case "Star":
                        if (parts.Length >= 2 && DateProductStar != DateTime.MinValue) {
                            return parts[1];
                        }
                        break;
                }
            }
            return string.Empty;
        }

        public string PictureUrlThumbnail {
            get {
                if (HasPicture) {
                    return GetPictureUrl(Type == ProductType.Event ? 500 : 300);
                }
                return PhotoNa;
            }
        }

        public string PictureUrl {
            get {
                if (HasPicture) {
                    return GetPictureUrl(600);
                }
                return PhotoNa;
            }
        }

        public decimal InStockQuickShipping {
            get {
                return Math.Max(decimal.Zero, GetInventoryForStore(Settings.IdStoreDefault).InStock);
            }
        }

        public bool IsInStockQuickShipping {
            get {
                return Type == ProductType.NonInventoryProduct || InStockQuickShipping > 0;
            }
        }

        public bool IsBO {
            get {
                return Type == ProductType.InventoryProduct && InStockOrCanBeCreated <= 0;
            }
        }

        public string CodeOrBarcodeOrId {
            get {
                if (!string.IsNullOrWhiteSpace(Code)) {
                    return Code;
                }
                return BarCodeOrId;
            }
        }

        public static void CleanupInvalidData() {
            var db = GlobalDb.DefaultNotNull;
            var stores = new HashSet<int>(db.Stores.ActiveStores.Select(s => s.Id));
            var supplierOrders = new HashSet<int>(SupplierOrder.FindAll().Select(s => s.Id));
            foreach (var product in FindAll()) {
                bool modified = false;
                if (product.IdCategorySuppliers != null) {
                    foreach (int idSupplier in product.IdCategorySuppliers.ToArray()) {
                        var supplier = db.Categories.Get(idSupplier);
                        if (supplier == null || supplier.Type != CategoryType.Supplier) {
                            product.IdCategorySuppliers.Remove(idSupplier);
                            modified = true;
                        }
                    }
                }
                if (product.IdCategories != null) {
                    foreach (int idCategory in product._idCategories.ToArray()) {
                        if (db.Categories.Get(idCategory) == null || idCategory == 1) {
                            product._idCategories.Remove(idCategory);
                            if (product.IdCategoryDefault == idCategory) {
                                product.IdCategoryDefault = product._idCategories.FirstOrDefault();
                            }
                            modified = true;
                        }
                    }
                    if (product._idCategories.Count == 1 && product.IdCategoryDefault != product._idCategories.First()) {
                        product.IdCategoryDefault = product._idCategories.First();
                        modified = true;
                    }
                }
                if (product.Inventories != null) {
                    var idStoresInvalid = product.Inventories.Keys.Where(k => !stores.Contains(k)).ToArray();
                    foreach (int idStore in idStoresInvalid) {
                        ProductInventory removed;
                        if (product.Inventories.TryRemove(idStore, out removed)) {
                            modified = true;
                        }
                    }
                    foreach (var inv in product.Inventories.Values) {
                        if (inv.SupplierOrderQty != null) {
                            foreach (int idSupplierOrder in inv.SupplierOrderQty.Keys.Where(idSupplierOrder => !supplierOrders.Contains(idSupplierOrder)).ToArray()) {
                                // Supplier orders that no longer exist are set to a quantity of
                                // zero.
                                inv.SetSupplierOrderQty(idSupplierOrder, decimal.Zero);
                                modified = true;
                            }
                        }
                    }
                }
                if (product.ReInventoryIdProduct != 0 && Cache(product.ReInventoryIdProduct) == null) {
                    product.ReInventoryIdProduct = 0;
                    modified = true;
                }
                if (modified) {
                    product.Save();
                }
            }
        }

        /// <summary>
        /// Merges inventory, then points order lines, reservations, transfers and kit sub-items at
        /// this product before deleting the other one. The sales stats rebuild runs on a background
        /// task.
        /// </summary>
        public void MergeWith(Product productToDelete) {
            if (productToDelete.Inventories != null) {
                foreach (int idStore in productToDelete.Inventories.Keys) {
                    var invToDelete = productToDelete.Inventories[idStore];
                    var inv = GetInventoryForStore(idStore);
                    inv.Qty = inv.Qty + invToDelete.Qty;
                    inv.QtyInProcess = inv.QtyInProcess + invToDelete.QtyInProcess;
                    inv.QtyMin = Math.Max(inv.QtyMin, invToDelete.QtyMin);
                    inv.QtyReserved = inv.QtyReserved + invToDelete.QtyReserved;
                    Util.AddToDictionary(inv.SupplierOrderQty, invToDelete.SupplierOrderQty);
                }
            }
            Save();

            var dateToUpdate = new HashSet<DateTime>();
            using (var cn = WebSite.Sql.GetConnection(null)) {
                using (var cmd = new SqlCommand("select DateCreated from orderline inner join [order] on [order].id = orderline.idorder  where idproduct = @pIdProductGetDeleted", cn)) {
                    cmd.Parameters.Add("@pIdProductGetDeleted", SqlDbType.Int).Value = productToDelete.Id;
                    using (var reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            dateToUpdate.Add(WebSite.Sql.DbNullToDateTime(reader["DateCreated"]).Date);
                        }
                    }
                }
            }

            Task.Factory.StartNew(() => {
                foreach (var date in dateToUpdate) {
                    if (SaleStats.Select(date) != null) {
                        SaleStats.ComputeForDate(date).Save();
                    }
                }
            });

            using (var cn = WebSite.Sql.GetConnection(null)) {
                using (var cmd = new SqlCommand("update orderline set idproduct = @pIdProductMergedTo where idproduct = @pIdProductGetDeleted", cn)) {
                    cmd.Parameters.Add("@pIdProductMergedTo", SqlDbType.Int).Value = Id;
                    cmd.Parameters.Add("@pIdProductGetDeleted", SqlDbType.Int).Value = productToDelete.Id;
                    cmd.ExecuteNonQuery();
                }
            }

            foreach (var order in InternetOrder.FindReservations()) {
                bool modified = false;
                foreach (var line in order.Lines) {
                    if (line.IdProduct == productToDelete.Id) {
                        line.IdProduct = Id;
                        modified = true;
                    }
                }
                if (modified) {
                    order.Save(string.Format("Merge product #{0} with {1}", Id, productToDelete.Id), false, true, null, null);
                }
            }

            var transferController = new WebSite.TransferRequestController(GlobalDb.DefaultNotNull);
            foreach (var transfer in WebSite.TransferRequestController.FindAll()) {
                if (transfer.IdProduct == productToDelete.Id) {
                    transfer.IdProduct = Id;
                    transferController.Save(transfer, null, null);
                }
            }

            foreach (var product in FindAll()) {
                if (product.SubItems != null) {
                    foreach (var subItem in product.SubItems) {
                        if (subItem.Key == productToDelete.Id) {
                            // Changing the dictionary during enumeration is allowed here only
                            // because the loop breaks right after.
                            product.SubItems[Id] = subItem.Value;
                            product.SubItems.Remove(subItem.Key);
                            product.Save();
                            break;
                        }
                    }
                }
            }
            productToDelete.Delete();
        }

        public void ResetCode() {
            _code = null;
        }

        /// <summary>
        /// Only runs for a negative quantity. The id set stops refills from recursing back into a
        /// product already visited.
        /// </summary>
        public bool CheckForReInventoring(int idStore, HashSet<int> recursiveSafetyIdProducts = null) {
            if (ReInventoryIdProduct == 0 && !IsCreation) {
                return false;
            }
            var qty = GetInventoryForStore(idStore).Qty;
            if (qty >= 0) {
                return false;
            }
            if (IsCreation && Settings.CreationAutoBuild) {
                // Floor of a negative quantity rounds away from zero, so -2.5 builds 3 creations.
                int qtyToBuild = (int)Math.Floor(qty);
                if (qtyToBuild < 0) {
                    string error;
                    var creation = TryCreateCreation(idStore, -qtyToBuild, out error);
                    if (creation != null) {
                        creation.Notes = string.Format(Translation.GetText("CreationRefillAutomatic0"), Title);
                        creation.Save();
                        foreach (int idSubItem in SubItems.Keys) {
                            Cache(idSubItem)?.CheckForReInventoring(idStore, recursiveSafetyIdProducts);
                        }
                        return true;
                    }
                }
                return false;
            }

            if (recursiveSafetyIdProducts == null) {
                recursiveSafetyIdProducts = new HashSet<int>();
            } else if (recursiveSafetyIdProducts.Contains(Id)) {
                return false;
            }
            recursiveSafetyIdProducts.Add(Id);

            var candidates = new List<Product>();
            // Other bulk references of the group are inserted first, so they are tried before the
            // larger purchase sizes.
            if (IsBulkReference && !string.IsNullOrWhiteSpace(GroupByKey)) {
                foreach (var product in DatabaseInterface.GetGroupOf(GroupByKey, true).OrderByDescending(p => p.VolumeNormalized)) {
                    if (product.Id != Id) {
                        if (product.BulkPurchase || ReInventoryIdProduct == product.Id) {
                            candidates.Add(product);
                        } else if (product.IsBulkReference) {
                            candidates.Insert(0, product);
                        }
                    }
                }
            }
            if (ReInventoryIdProduct != 0 && candidates.Count(candidate => candidate.Id == ReInventoryIdProduct) == 0) {
                var reInventoryProduct = Cache(ReInventoryIdProduct);
                if (reInventoryProduct != null) {
                    candidates.Add(reInventoryProduct);
                }
            }
            foreach (var candidate in candidates) {
                if (TryRefill(candidate, idStore, recursiveSafetyIdProducts)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves stock from the source product into this one with a single adjustment transaction
        /// when this product's quantity in the store is negative.
        /// </summary>
        bool TryRefill(Product reInventoryProduct, int idStore, HashSet<int> recursiveSafetyIdProducts) {
            if (recursiveSafetyIdProducts.Contains(reInventoryProduct.Id)) {
                return false;
            }
            var qty = GetInventoryForStore(idStore).Qty;
            decimal qtyToTake, qtyToAdd;
            // Direct parent: quantity is converted through the stored ReInventoryQty or through
            // volumes; other candidates go through normalized volumes only.
            if (ReInventoryIdProduct == reInventoryProduct.Id) {
                if (Volume > 0 && reInventoryProduct.Volume > 0 && (reInventoryProduct.IsBulkReference || !IsBulkReference)) {
                    qtyToAdd = qty;
                    qtyToTake = ReInventoryQtyNormalized * -qty;
                } else if (ReInventoryQty < 1 && !reInventoryProduct.BulkPurchase || VolumeNormalized == 0) {
                    qtyToTake = -qty * ReInventoryQty;
                    qtyToAdd = qty;
                } else {
                    // Takes whole source units. Example: qty -3 with ReInventoryQty 2 takes
                    // ceil(1.5) = 2 source units and adds 4.
                    qtyToTake = Math.Ceiling(Util.SafeDivision(-qty, ReInventoryQty));
                    if (Volume > 0) {
                        qtyToAdd = -ReInventoryQty * qtyToTake;
                    } else {
                        qtyToAdd = -ReInventoryQtyNormalized * qtyToTake;
                    }
                }
            } else {
                // Example: qty -3 at volume 250 from a source of 1000 takes ceil(0.75) = 1 unit
                // and adds 4.
                qtyToTake = Math.Ceiling(Util.SafeDivision(-qty * VolumeNormalized, reInventoryProduct.VolumeNormalized));
                qtyToAdd = -Util.SafeDivision(reInventoryProduct.VolumeNormalized * qtyToTake, VolumeNormalized);
            }
            qtyToTake = Math.Round(qtyToTake, 3);
            qtyToAdd = Math.Round(qtyToAdd, 3);
            // Both values are rounded first. Without a positive take and a negative add the
            // transaction would go the wrong way, so nothing is done.
            if (qtyToTake <= 0 || qtyToAdd >= 0) {
                return false;
            }

            var qtySource = reInventoryProduct.GetInventoryForStore(idStore).Qty;
            bool sourceNeedsRefill = false;
            // A bulk reference source may itself be short. It is judged on what it can produce,
            // then refilled recursively after this transaction is saved.
            if (reInventoryProduct.IsBulkReference && qtySource < qtyToTake) {
                qtySource = reInventoryProduct.GetInStockOrCanBeCreated(idStore);
                sourceNeedsRefill = true;
            }
            Pos.LogFile.LogJson("Refill", new {
                Id,
                Product = string.Format("{0} {1}", Id, Title),
                Source = string.Format("{0} {1}", reInventoryProduct.Id, reInventoryProduct.Title),
                Qty = qty,
                QtySource = qtySource,
                QtyToTake = qtyToTake
            }, true, true);
            if (qtySource >= qtyToTake) {
                var tr = new Transaction();
                tr.Type = TransactionType.Adjustement;
                tr.IdStore = idStore;
                tr.Notes = Util.DecimalToString(qtyToTake, false) + " " + reInventoryProduct.Title + " → " + Util.DecimalToString(-qtyToAdd, false) + " " + Title;
                tr.Lines = new List<TransactionLine>();
                tr.Lines.Add(new TransactionLine() { IdProduct = reInventoryProduct.Id, ProductCode = reInventoryProduct.Code, Desc = reInventoryProduct.TitleWithBrand, Qty = qtyToTake });
                tr.Lines.Add(new TransactionLine() { IdProduct = Id, ProductCode = Code, Desc = TitleWithBrand, Qty = qtyToAdd });
                // Keeps saving this transaction from starting another automatic refill.
                tr.DoNotAutoRefill = true;
                tr.Save();
                if (sourceNeedsRefill) {
                    // Reloaded from the database so that the recursive check sees the quantity
                    // just written by the transaction.
                    reInventoryProduct = Load(reInventoryProduct.Id);
                    reInventoryProduct.CheckForReInventoring(idStore, recursiveSafetyIdProducts);
                }
                return true;
            }
            return false;
        }

        public bool CanGet(DeliveryOption option, decimal qty, Store store) {
            if (!store.Can(option)) {
                return false;
            }
            if (Type == ProductType.NonInventoryProduct) {
                return true;
            }
            if (option == DeliveryOption.Shipping || option == DeliveryOption.ShippingExpress || option == DeliveryOption.ShipToStore) {
                if (CannotBeShipped) {
                    return false;
                }
            }
            if (!Settings.PreventAddToCartIfOutOfStock) {
                return true;
            }
            if (GetInStockOrCanBeCreated(store.Id) >= qty) {
                return true;
            }
            if (option == DeliveryOption.PickupCurbside || option == DeliveryOption.PickupInStore || option == DeliveryOption.ShipToStore) {
                if (!Settings.PickStoreCanOrderIfNotInSelectedStore) {
                    return false;
                }
                return DatabaseInterface.ActiveStoresOnline.Any(s => s.CanTransferTo(store.Id) && CanGet(DeliveryOption.Transfer, qty, s));
            }
            return false;
        }

        public bool IsMatchingCategoryFilter(HashSet<int> idCatsSelected) {
            if (idCatsSelected == null || idCatsSelected.Count == 0) {
                return true;
            }
            // Products with no real default category match only the special filter id -1.
            if (IdCategoryDefault == 0 || IdCategoryDefault == 1) {
                return idCatsSelected.Contains(-1);
            }
            return IdCategoriesComplete.Intersect(idCatsSelected).Any();
        }

        public bool HasAnyAttribValue(Attribut attrib, IEnumerable<ushort> values) {
            foreach (ushort value in values) {
                if (IsAttributSetOrInherited(attrib, value, true)) {
                    return true;
                }
            }
            return false;
        }
    }
}
