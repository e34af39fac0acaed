using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using Oblelor;
using Oblelor.Database.SqlServer;
using Oblelor.Email;
using static Oblelor.Modules.ShipDayModule;
using HtmlAgilityPack;
using Microsoft.SqlServer.Server;
using Pos.Shared;
using WebSite;
using WebSite.Admin;
using WebSite.Gateway.Bambora;

namespace Pos.Shared
{
	/// <summary>
	/// Holds all shop settings as key/value strings from the settings table and exposes them as
	/// typed members. Most typed members are refreshed by ParseAllAndSetDefault after every load
	/// and every change. Members that read Get(...) directly always reflect the current stored
	/// value.
	/// </summary>
	public class Settings : SettingsBase, ISettings, ISettingsServer
	{
        public static bool IsAdminTask { get; set; }
        Settings ISettings.Current => Current;

        [DataMember] public bool InvoicePrintProductCategory { get; set; }
        [DataMember] public bool DisplayPopupIfQuantityInsufficientForSales { get; set; }

        [DataMember] public int IdCompany { get; set; }
        [DataMember] public int IdCompanyForImages { get; set; }

        public int DisplayProductPrimaryImageSize { get; set; } = 600;
        [DataMember] public bool ImagesExternal { get; set; }
        public bool EnableExpirationPerStore { get; set; }
        [DataMember] public bool DisableBarcorePriceWildcard { get; set; }

        public const string NameTag = "name";
		public const string WebSiteTag = "WebSite";
		public const string EmailAdminTag = "EmailAdmin";
		public const string EmailTag = "Email";
		public const string AuthenticationTag = "Authentication";
		public const string NotificationPortTag = "NotificationPort";
		public const string ScanSeparatedLineTag = "ScanSeparatedLine";
		public const string DisableWebSiteTag = "DisableWebSite";
		public const string BilingualTag = "bilingual";
		public const string VersionRequiredTag = "VersionRequired";
		public const string QuickSelect2Tag = "QuickSelect2";
		public const string DisableWishListTag = "DisableWishList";
		public const string AppointementTag = "Appointement";
		public const string AppointementPeriodOfTheDayTag = "AppointementPeriodOfTheDay";
        public const string AppointementAlertIncompleteNbHoursTag = "AppointementAlertIncompleteNbHours";
		public const string AppointementAlertCompleteNbHoursTag = "AppointementAlertCompleteNbHours";
		public const string MessageGroupTag = "MessageGroup";
		public const string SecurityDepositAskAlwaysTag = "SecurityDepositAskAlways";
		public const string SecurityDepositIfInStockTag = "SecurityDepositIfInStock";
		public const string SecurityDepositIfNotInStockTag = "SecurityDepositIfNotInStock";
		private const string HidePromotionsTag = "HidePromotions";
		public const string InventoryModeStoreTag = "InventoryModeStore";
		public const string InventoryModeBackStoreTag = "InventoryModeBackStoreStore";
		public const string CopyPictureOnCreateProductTag = "CopyPictureOnCreateProduct";
		public const string BirthdayVarianceTag = "BirthdayVariance";
		[Obsolete("remove and moved to local setting (not server)")]
		public const string InvoiceWidthNonStandardTag = "InvoiceWidthNonStandardTag";
		public const string DisableAnniversaryTag = "DisableAnniversary";
		public const string EnableBirthdayYearTag = "EnableBirthday";
		public const string DisableBirthdayDayTag = "DisableBirthdayDay";
		public const string EnableRegionTag = "EnableRegion";

		public const string StampTag = "Stamp";
		public const string StampExchangeNbTag = "StampExchangeNb";
		public const string StampExchangeValueTag = "StampExchangeValue";
		public const string StampReceiveEveryTag = "StampReceiveEvery";
		public const string PointsNotGivenIfAnyRebateTag = "PointsNotGivenIfAnyRebateTag";
		public const string PointsNotGivenIfPaiementWithPointsTag = "PointsNotGivenIfPaiementWithPoints";
		private const string RestockQtyDefaultTag = "RestockQtyDefault";
		private const string ProductTitleTag = "ProductTitle";
		public const string ProductTitleWebTag = "ProductTitleWeb";
		public const string DefaultStoreTag = "DefaultStore";
		public const string PayPalTag = "PayPal";
        public const string GiftCardPatternTag = "GiftCardPattern";
        public const string PaymentsCountingTag = "PaymentsCounting";
        public const string PreventAddToCartIfOutOfStockTag = "PreventAddToCartIfOutOfStock";
        public const string DisableQuantityMinTag = "DisableQuantityMinTag";
        public const string ProductDefaultHideIfOutOfStockTag = "ProductDefaultHideIfOutOfStock";
        public const string NotDisplayWebSiteDefaultTag = "NotDisplayWebSiteDefault";
        public const string InvoiceSendEmailCheckByDefaultTag = "InvoiceSendEmailCheckByDefault";
        public const string ReferralsTag = "Referrals";
        public const string EnableReferralsTag = "EnableReferrals";
        public const string NbStarProductsTag = "NbStarProducts";
        public const string EnableAutoDeleteProductTag = "EnableAutoDeleteProduct";
        public const string EnableRecycleProductCategoryTag = "EnableRecycleProductCategory";
        public const string NbDaysToConsiderTransferLateTag = "NbDaysToConsiderTransferLate";
        public const string DisabledViewOtherInventoryTag = "DisabledViewOtherInventory";
        public const string PrintTransferReceiptTag = "PrintTransferReceipt";
        public const string TransferNoReStockTag = "TransferNoReStock";
        public const string InventoryAjustementCategoriesTag = "InventoryAjustementCategories";
        public const string RequiredPaymentIfNotShippingTag = "_RequiredPaymentIfNotShipping";

        public enum Tag
		{
			name = 1, WebSite = 2, Authentication = 3, EmailAdmin = 1001, Email = 1002
		}
        public void BroadcastInventoryMode(int idStore)
        {
            CommunicationServer.Current.Broadcast(CommunicationServer.Current.GetInventoryService(idStore), new WebsocketMessageInventoryMode() { Enable = IsInventoryMode(idStore), IsBackStoreMode = IsInventoryBackStoreMode(idStore) });
        }
        public class WebsocketMessageInventoryMode : IWebSocketMessageType
        {
            public string Type => "InventoryMode";
            public bool Enable;
            public bool IsBackStoreMode;
        }
        [DataMember] public List<int> IdCategoriesSubTotal;
        public const int StickerWithPriceIncludedNbDigitsDefaultValue = 4;
        public const string WebMatrixFilterSelectAllByDefaultTag = "_WebMatrixFilterSelectAllByDefault";
        public bool WebMatrixFilterSelectAllByDefault;
        public bool AllowShippingDifferentAddress;
        public static bool SimulateServerDown;

        public string[] DropLocations;
        private static Settings _instance;
        private static readonly object _instanceLock = new object();
        public const string IsSearchFuzzyEnableTag = "_IsSearchFuzzyEnable";


        private HashSet<int> _inventoryModeStoresBackstoreMode;

		public void Update(string key, bool value)
		{
			Update(key, value.ToString());
		}

		/// <summary>
		/// Stores a setting, then persists, broadcasts, logs and re-parses, but only when the
		/// trimmed or normalized value differs from the stored one. Null or whitespace values skip
		/// trimming and all per-key normalization and are stored as given.
		/// </summary>
		public void Update(string key, string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
			{
				value = value.Trim();
				// Accounting JSON is round-tripped so entries with PaymentMethod.None are dropped
				// before saving. Malformed JSON throws here, before anything is stored.
				if (key == AccountingSettingTag)
				{
					var accSetting = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountingSetting>(value);
					accSetting.Paiements?.RemoveAll(p => p.Method == PaymentMethod.None);
					value = Newtonsoft.Json.JsonConvert.SerializeObject(accSetting, Util.JsonSettingsNoDefault);
				}
				else if (key == LinksTag)
				{
					// Drops links with no title in either language or no URL in either language.
					// Example: Title.Fr "" with Title.En null is removed.
					var links = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Link>>(value);
					links.RemoveAll(l => (string.IsNullOrEmpty(l.Title.Fr) && string.IsNullOrEmpty(l.Title.En)) || (string.IsNullOrEmpty(l.Url.Fr) && string.IsNullOrEmpty(l.Url.En)));
					foreach (var l in links)
					{
						if (l.Url.Fr != null && l.Url.Fr.StartsWith(WebSite, StringComparison.CurrentCultureIgnoreCase))
						{
							l.Url.Fr = l.Url.Fr.Substring(WebSite.Length);
						}
						if (l.Url.En != null && l.Url.En.StartsWith(WebSite, StringComparison.CurrentCultureIgnoreCase))
						{
							l.Url.En = l.Url.En.Substring(WebSite.Length);
						}
					}
					value = Newtonsoft.Json.JsonConvert.SerializeObject(links, Util.JsonSettingsNoDefault);
				}
                else if (key == EmailSupplierOrderTag)
                {
                    // The supplier-order address must share its domain with the main Email.
                    // Otherwise this throws before anything is saved.
                    var domain = UtilWeb.GetDomainFromEmail(value);
                    var domain2 = UtilWeb.GetDomainFromEmail(Email);
                    if (domain != domain2)
                    {
                        throw new Exception("Le nom de domaine (la partie située après le @ dans l'adresse courriel) doit être le même pour votre adresse courriel d'entreprise et votre adresse courriel de commandes fournisseur. '" + domain + "' vs '" + domain2 + "'");
                    }
                }
            }
			// Clears the cached Bambora object, also when the value is emptied, so the next read
			// of Bambora deserializes the new value.
			if (key == BamboraTag)
				_Bambora = null;
			// This comparison runs after normalization, so input that only normalizes back to the
			// stored value causes no write, broadcast or log.
			string oldValue = Get(key);
			if (oldValue != value)
			{
				// The in-memory value is updated before the database, so the Get calls in
				// ParseAllAndSetDefault below already see the new value.
				base.Update(key, value);
				// update DB
				string userID = null;
				SqlServerSettings.SetSettings(key, value, userID);

				CacheRemove();
                
                // Keys that feed derived caches outside this class invalidate those caches:
                // new-product lists, the attribute version counter and the texts (Translation.Current).
                if (key == NewProductNbWeeksTag)
				{
					Product.FlushNewProduct();
				}
				else if (key == "SortingDefaultAttrib" || key == "SortingDefaultAttrib2" || key == "SortingDefaultAttrib3")
				{
					DatabaseInterface.AttributsVersion++;
				}
				else if (key == "CustomTexts" || key == "_CustomTextsServer")
				{
					Translation.FlushCache();
				}

				// Keys starting with "_" are server-only and are never broadcast to clients. This
				// covers every payment, SMTP and MySQL key defined here.
				if (key.StartsWith(PrivateFieldPrefix) == false)//private setting is never sent
				{
					int idSetting;
					using (var cn = Sql.GetConnection())
					{
						// The broadcast needs the row id, so it is read back after SetSettings has
						// written the row.
						var cmd = new SqlCommand("select id from settings (nolock) where [key] = @pKey", cn);
						cmd.Parameters.Add("@pKey", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(key, 50);
						idSetting = Sql.DbNullToInt(cmd.ExecuteScalar());
					}

					CommunicationServer.Current.Broadcast(SettingData.Select(idSetting));
				}

				// Values of secret-looking keys are masked in the log. The match is a
				// case-insensitive substring, so any key containing "Key", "Password" or "Secret"
				// is masked, plus the Bambora and SMTP JSON.
				bool isSecret = IsSecretSetting(key);
				string logOldValue = isSecret ? "***" : oldValue;
				string logValue = isSecret ? "***" : value;
				// A null old value means the key is new, so there is no "Old" line to log.
				if (oldValue != null)
				{
					LogFile.Log("setting", $"Old {key}: {logOldValue}", true, true, false);
				}
				LogFile.Log("setting", $"{SessionVariable.CurrentEmployeeName}{Environment.NewLine}Set {key}: {logValue}", true, true, false);
                // Re-parses every typed member so they match the stored strings. Update calls made
                // from inside the parse re-enter this method. Those calls stop because their own
                // condition no longer holds after the write (IdCompany non-zero, points disabled).
                ParseAllAndSetDefault();
			}
		}

		private static bool IsSecretSetting(string key)
		{
			return key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0
				|| key.IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0
				|| key.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0
				|| key == BamboraTag
				|| key == SmtpConfigurationTag;
		}

		public string UrlShipping = "";
		public string Authentication;
		public string AllowShippingDifferentAddressTag = "_AllowShippingDifferentAddress";
		public const string ReportStartOfWeekTag = "_ReportStartOfWeek";
		public const string AuthorizedInstallationTag = "_AuthorizedInstallation";
		public const string PunchGroupByStoreTag = "_PunchGroupByStore";
		public const string InfoBoxesTag = "_InfoBoxes";
		public const string InfoBoxes2Tag = "_InfoBoxes2";
		public const string AbandonCartNbHoursTag = "_AbandonCartNbHours";
		public const string HomePageSettingsTag = "_HomePageSettings";
		public const string StarProductsDescriptionFrTag = "_StarProductsDescriptionFr";
		public const string StarProductsDescriptionEnTag = "_StarProductsDescriptionEn";
		public const string AccountingSettingTag = "_AccountingSetting";
		public const string PayPalApiPasswordTag = "_PayPalApiPassword";
		public const string AcceptPaymentAmexTag = "_AcceptPaymentAmex";
        public const string PaymentInteractEmailTag = "_PaymentInteractEmail";
        public const string AcceptPaymentNet30DaysTag = "_AcceptPaymentNet30Days";
        public const string BamboraTag = "_FirstData";
		public const string GoogleAnalyticTag = "_GoogleAnalytic";
		public const string FacebookPixelTag = "_FacebookPixel";
        public const string CanCreateAccountTag = "_CanCreateAccount";
        public const string ShippingCountriesTag = "_ShippingCountries";
        public const string NbProductsPerPageTag = "_NbOfProductPerPage";
        public const string ProductMatrixIncludeMultipleDimensionChangeTag = "_ProductMatrixIncludeMultipleDimensionChange";
		public const string HomePageMessageFrTag = "_HomePageMessageFr";
		public const string HomePageMessageEnTag = "_HomePageMessageEn";
		public const string HomePageMessage2FrTag = "_HomePageMessage2Fr";
		public const string HomePageMessage2EnTag = "_HomePageMessage2En";
		public const string HomePageMessage3FrTag = "_HomePageMessage3Fr";
		public const string HomePageMessage3EnTag = "_HomePageMessage3En";
		public const string ReportProductsTag = "_ReportProducts";
		public const string BannerFullWidthTag = "_BannerFullWidthTag";
		public const string NewProductCountMaxTag = "_NewProductCountMax";
        public const string NewProductNbWeeksTag = "_NewProductNbWeeks";
        public const string NewProductCountMaxListingTag = "_NewProductCountMaxListing";
        public const string NewProductsTemplateTag = "_NewProductsTemplate";
        public const string StarProductsTemplateTag = "_StarProductsTemplate";
        public const string ProductNbSuggestionsTag = "_ProductNbSuggestions";
        public const string DisplayProductBarcodeTag = "_DisplayProductBarcode";
        public const string DisplayProductCodeTag = "_DisplayProductCode";
		public const string DisplayProductOnlineInventoryIsAllStoresTag = "_DisplayProductOnlineInventoryIsAllStores";
        public const string DisplayProductPrimaryImageSizeTag = "_DisplayProductPrimaryImageSize";
        public const string BccAdminInvoiceTag = "bccAdminInvoice";
        public const string ModulePortfolioSettingsTag = "_ModulePortfolioSettings";

        public const string InstagramUsernameTag = "_InstagramUsername";
        public const string InstagramNbPhotoTag = "_InstagramNbPhoto";


        public const string FacebookTag = "_facebook";
        public const string InstagramTag = "_instagram";
        public string InstagramUsername;
        public int InstagramNbPhoto;
        public Dictionary<string, int> CitiesToRegions;

        /// <summary>
        /// Returns 0 when no map is loaded, the city is null, or it has two characters or fewer
        /// (checked before trimming). Otherwise the lookup is lower-cased and trimmed, and an
        /// unknown city also gives 0. Map keys must therefore be stored lower-case.
        /// </summary>
        public int GetRegionFromCity(string city)
        {
	        if (CitiesToRegions == null || city == null || city.Length <= 2)
		        return 0;
	        city = city.ToLower().Trim();
	        CitiesToRegions.TryGetValue(city, out int idRegion);
	        return idRegion;
        }

        public string HomePageSettings;

        [DataMember] public int SummaryNbDaysAvailable { get; set; }
        [DataMember] public bool ReservationGenerateNip { get; set; }
        [DataMember] public bool ReservationGenerateNipAtCreation { get; set; }
        [DataMember] public bool ReservationGenerateNip4Digits { get; set; }
        [DataMember] public bool ReservationNipCanBeChanged { get; set; }
        [DataMember] public bool DefaultLangFr { get; set; }
        [DataMember] public bool ReservationAutoDeliveryType { get; set; }
        [DataMember] public string UrlCanonical { get; set; }
        [DataMember] public bool ModuleAccountReceivable { get; set; }
        [DataMember] public bool NewsletterSubscribeByDefault { get; set; }
        [DataMember] public bool PointsIfAllGroupsGivePoints { get; set; }
        [DataMember] public bool PointsWarningIfCustomerCanUsePoints { get; set; }
        [DataMember] public bool PointsGivenOnline { get; set; }
        [DataMember] public bool PointRebateIncludedTx { get; set; }

        [DataMember] public bool CarrierSpecific { get; set; }
        [DataMember] public bool CashCountingForceOpening { get; set; }
        [DataMember] public bool CashCountingKeepSameBalance { get; set; }
        [DataMember] public bool StickerWithPriceIncludeVerificationPrice { get; set; }
        [DataMember] public int StickerWithPriceIncludedNbDigits { get; set; }
        [DataMember] public int IdStickerDefault { get; set; }
        public bool FlagRed => GetBool("FlagRed");
        [DataMember] public bool FlagRedIncreaseOnly { get; set; }
        public bool FlagRedWithoutInventory => GetBool("FlagRedWithoutInventory");
        [DataMember] public string FlagYellow { get; set; }
        [DataMember] public string FlagGreen { get; set; }
        [DataMember] public string FlagPurple { get; set; }
        [DataMember] public string FlagOrange { get; set; }
        [DataMember] public string FlagBlack { get; set; }
        [DataMember] public string FlagTeal { get; set; }
        [DataMember] public bool TransfertCountAsInStock { get; set; }
        [DataMember] public bool SupplierOrderCountAsInStock { get; set; }
        [DataMember] public bool SupplierOrderSetDateAvailable { get; set; }

        [DataMember] public bool PrintProductCode { get; set; }
        [DataMember] public bool PrintProductCodeEnd { get; set; }
        [DataMember] public bool PrintBrand { get; set; }

		[DataMember] public int ProfitAlertPercentage { get; set; }
        [DataMember] public bool PreventAddToCartIfOutOfStock { get; set; }
        [DataMember] public bool RestockPrintReservationDefault { get; set; }
        [DataMember] public bool ReservationDatePlanned { get; set; }
        [DataMember] public bool ProductDefaultCanBePreOrder { get; set; }
        [DataMember] public bool ExportAll { get; private set; }

        [DataMember] private string _ReservationCategorization { get; set; }
        /// <summary>
        /// Splits on CR and LF separately with RemoveEmptyEntries, so both "\r\n" and lone "\n"
        /// line breaks give no empty entries. A null value gives an empty array.
        /// </summary>
        public string[] ReservationCategories => this._ReservationCategorization?.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[0];

        [DataMember] public string _ReservationEmplacements { get; set; }
        public string[] ReservationEmplacements => this._ReservationEmplacements?.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries) ?? new string[0];

        [DataMember] public bool TransferReceiptSingleUse { get; set; }
        [DataMember] public bool GroupByIncludeBrand { get; set; }
        [DataMember] public bool ProductNoReOrderByDefault { get; set; }

        [DataMember] public DisplayTitleFormat ProductTitleWeb { get; set; }
        public bool PickStoreShowProductOtherStore { get; set; }
        public bool PickStoreCanOrderIfNotInSelectedStore { get; set; }
        public bool PickStoreEnable { get; set; }
        public bool PickStoreCanViewAllStore { get; set; }
        public int NewProductNbWeeks { get; set; }
        public int NewProductCountMaxListing { get; set; }
        public int NbProductsPerPage { get; set; }
        public string LangDefault => DefaultLangFr ? "fr" : "en";
        public int ListingSortingDefault { get; set; }

        [DataMember] public GroupProductBy GroupBy { get; set; }
        public bool GroupProducts => GroupBy != GroupProductBy.None;
        public bool GroupProductOnline { get; set; }
        public string FacebookPixel { get; set; }
        public string Email { get; set; }

        public bool ProductCodeUsingBarCode => GetBool("ProductCodeUsingBarCode", true);
        public bool CreationAutoBuild { get; set; }
        public bool BccAdminInvoice { get; private set; }
        public int AttributValueVisibleMax { get; set; }
        public bool RequiredPaymentIfNotShipping => GetBool(RequiredPaymentIfNotShippingTag, false);

        [DataMember] public bool DisableWebSite { get; set; }
        [DataMember] public int EnableRecycleProductCategory { get; set; }
        [DataMember] public bool HideGiftCards { get; set; }
        [DataMember] public bool BrandLeading { get; set; }
        public bool IsSearchFuzzyEnable { get; set; }

        public bool IsInventoryBackStoreMode(int idStore)
        {
            return this._inventoryModeStoresBackstoreMode?.Contains(idStore) ?? false;
        }

        public int PaymentOnlineMaxTriedPerHour { get; set; }
        /// <summary>
        /// Host of the canonical URL when set, otherwise Domain. new Uri throws if UrlCanonical is
        /// not an absolute URI.
        /// </summary>
        public string DomainCanonical
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(UrlCanonical))
                {
	                var uri = new Uri(UrlCanonical);
	                return uri.Host;
                }
                return Domain;
            }
        }

        public bool GiftCardInstantDelivery => GetBool("_GiftCardInstantDelivery", true);
        public bool GiftCardEmailIfSendInStore => GetBool("_GiftCardEmailIfSendInStore");
        public string UrlCallBackReservation { get; set; }
        public bool PointsCanBeUseOnline { get; set; }
        public bool WebDisplayScreenNote { get; set; }
        public string FacebookChat { get; set; }
        public bool PromoCodeMultiple { get; set; }
        public bool SupplierOrderCountDisplay { get; set; }
        public bool WebDisplayInventory { get; set; }
        public bool TransferCountDisplay { get; set; }
        public bool GroupProductNotTangible { get; set; }
        public char? TaxCodeDefaultOverride { get; set; }
        /// <summary>
        /// 'S' is the tax code used when no "TaxCodeDefault" setting parses to a character.
        /// </summary>
        public char TaxCodeDefault => TaxCodeDefaultOverride ?? 'S';
        public bool DisableWishList { get; set; }

        public Dictionary<string, string> AllSettings => KeyValues;
        public int ReportStartOfWeek { get; set; }
        public bool AcceptPaymentAmex { get; set; }
        public bool AcceptPaymentNet30Days { get; set; }
        public string PaymentInteractEmail { get; set; }
        public bool AcceptPaymentInteractEmail => !string.IsNullOrWhiteSpace(PaymentInteractEmail);

        public bool PriceIncludeTaxes { get; set; }

        public string PayPalApiPassword { get; set; }

        /// <summary>
        /// Lazily deserialized and cached. Update on BamboraTag nulls the cache so a change is
        /// picked up. An empty setting gives a default object rather than null.
        /// </summary>
        public BamboraSettings Bambora
        {
	        get
	        {
		        if (this._Bambora == null)
		        {
			        var settings = Get(BamboraTag);
			        if (string.IsNullOrWhiteSpace(settings))
				        this._Bambora = new BamboraSettings();
			        else
				        this._Bambora = Newtonsoft.Json.JsonConvert.DeserializeObject<BamboraSettings>(settings);
		        }

		        return this._Bambora;
	        }
        }

        /// <summary>
        /// Lazily deserialized and cached. Unlike Bambora, nothing in Update clears this cache, so
        /// a change to "_ShipDay" is seen only by a new Settings instance.
        /// </summary>
        public ShipDayModuleSettings ShipDayModuleSettings
        {
	        get
	        {
		        if (this._ShipDayModuleSettings == null)
		        {
			        var settings = Get("_ShipDay");
			        if (string.IsNullOrWhiteSpace(settings))
				        this._ShipDayModuleSettings = new ShipDayModuleSettings();
			        else
				        this._ShipDayModuleSettings = Util.DeSerializedJson<ShipDayModuleSettings>(settings);
		        }

		        return this._ShipDayModuleSettings;
	        }
        }

        public string InfoBoxes { get; set; }
        public string InfoBoxes2 { get; set; }
        public bool Bilingual { get; set; }
        public bool GroupInactifProduct { get; set; }
        public bool SecurityDepositAskAlways { get; set; }
        public int SecurityDepositIfInStock { get; set; }
        public int SecurityDepositIfNotInStock { get; set; }
        public bool ShippingInternational { get; set; }
        public bool EnablePoints { get; private set; }
        public int PointsReceived { get; private set; }
        public int StampReceiveEvery => Util.StrToInt(Get(StampReceiveEveryTag));
        public int StampExchangeValue => Util.StrToInt(Get(StampExchangeValueTag));
        public int StampExchangeNb => Util.StrToInt(Get(StampExchangeNbTag));
        public int PointExchangeLimit => Util.StrToInt(Get("PointExchangeLimit"));
        public bool PointsNotGivenIfAnyRebate => Util.StrToBool(Get(PointsNotGivenIfAnyRebateTag));
        public bool PointsNotGivenIfPaiementWithPoints => Util.StrToBool(Get(PointsNotGivenIfPaiementWithPointsTag));

        public bool ScanSeparatedLine;
        public int ProductNbSuggestions { get; private set; }
        public bool DisplayProductBarcode { get; private set; }
        public bool DisplayProductCode { get; private set; }
        public bool DisplayProductCodeOnline { get; private set; }
        public bool DisplayProductBarcodeOnline { get; private set; }
        public bool DisplayProductOnlineInventoryIsAllStores { get; private set; }
        public bool NotDisplayWebSiteDefault { get; private set; }
        public bool ProductMatrixIncludeMultipleDimensionChange { get; private set; }
        public int NewProductCountMax { get; set; }
        public string NewProductsTemplate { get; set; }
        public string StarProductsDescriptionFr { get; set; }
        public string StarProductsDescriptionEn { get; set; }
        public string StarProductsTemplate { get; set; }
        public List<Link> Links { get; set; }
        public string LinksTemplate { get; set; }
        public string InventoryAjustementCategories { get; set; }
        public bool ProductDefaultHideIfOutOfStock { get; set; }
        public bool DisableQuantityMin { get; set; }
        public int NbStarProducts { get; set; }
        public bool BannerFullWidth { get; set; }
        public string GiftCardPattern { get; set; }
        public int MemberDefaultGroup { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string AddressLink { get; set; }
        public bool IsEmailVisible { get; set; }
        public string EmailOnInternetOrder { get; set; }
        /// <summary>
        /// Falls back to the main Email when no admin address is set.
        /// </summary>
        public string EmailAdmin
        {
	        get
	        {
		        var emailAdmin = Get(EmailAdminTag);
		        if (string.IsNullOrWhiteSpace(emailAdmin))
			        return Email;
		        return emailAdmin;
	        }
        }
        public bool AuthorizedInstallation => Util.StrToBool(Get(AuthorizedInstallationTag));
        public string WebSiteOblelor { get; private set; }
        public string WebSite { get; private set; }
        public bool DisplaySupplierCode { get; set; }
        public int SortingDefaultAttrib { get; set; }
        public int SortingDefaultAttrib2 { get; set; }
        public int SortingDefaultAttrib3 { get; set; }
        public bool PricePerStore { get; set; }
        public bool PriceMembmer { get; set; }
        public int CreationCostMarkup { get; set; }
        public int CreationSaleMarkup { get; set; }
        public bool CreationHideSubItems { get; set; }
        public ModulePortfolioSettings ModulePortfolioSettings { get; set; }
        /// <summary>
        /// Host of WebSite, which ParseAllAndSetDefault replaces with UrlCanonical when that is
        /// set. Returns empty when there is no site URL.
        /// </summary>
        public string Domain
        {
	        get
	        {
		        if (string.IsNullOrWhiteSpace(WebSite) == false)
		        {
			        Uri uri = new Uri(WebSite);
			        return uri.Host;
		        }
		        return string.Empty;
	        }
        }
        /// <summary>
        /// Uses the raw WebSite setting, not the canonical override, so sockets go to the original
        /// host. Throws if that setting is empty or not an absolute URI.
        /// </summary>
        public string DomainWebsocket => new Uri(Get(WebSiteTag)).Host;
        public int NotificationPort => Util.StrToInt(Get(NotificationPortTag));
        public bool IsSiteSecure => WebSite?.StartsWith("https") ?? false;

        public string WebSocketUrl
        {
            get
            {
                StringBuilder url = new StringBuilder();

                if (IsSiteSecure)
                {
                    url.Append("wss");
                }
                else
                {
                    url.Append("ws");
                }

                url.Append("://");

                url.Append(DomainWebsocket);

                url.Append(":" + NotificationPort);

                return url.ToString();
            }
        }

        public int RecycleCategory => Util.StrToInt(Get(EnableRecycleProductCategoryTag));

        public bool CursorInintialAtCustomer => Util.StrToBool(Get("CursorInintialAtCustomer"));
        public bool InvoicePrintSort { get; set; }
        [DataMember] public bool InvoicePrintCustomerEmail { get; set; }
        [DataMember] public bool InvoicePrintCustomerPhone { get; set; }
        [DataMember] public bool InvoicePrintCustomerAddress { get; set; }

        public bool EnableAskServedByBefore => Util.StrToBool(Get("EnableAskServedByBefore"));
        public bool EnableBilledBy => Util.StrToBool(Get("EnableBilledBy"));
        public bool ServedByAskPassword => Util.StrToBool(Get("ServedByAskPassword"));
        public bool RejectAnonymousSales => Util.StrToBool(Get("RejectAnonymousSales"));
        public bool PrintReservation => Util.StrToBool(Get("PrintReservation"));

        public DisplayTitleFormat ProductTitle =>  (DisplayTitleFormat)Util.StrToInt(Get(ProductTitleTag),(int)DisplayTitleFormat.TitleFormat);


        /// <summary>
        /// Throws if the set has not been parsed yet. ParseAllAndSetDefault returns early for the
        /// admin database, so in that case the set stays null.
        /// </summary>
        public bool IsInventoryMode(int idStore) => this._inventoryModeStores.Contains(idStore);

        public bool IsInventoryModeInAnyStore
        {
	        get
	        {
		        return this._inventoryModeStores != null && this._inventoryModeStores.Count > 0;
	        }
        }

        /// <summary>
        /// Mutates the parsed set and saves it as JSON. Update then re-parses and replaces the set
        /// object. The broadcast runs after the save, so clients receive the saved state.
        /// </summary>
        public void SetInventoryMode(int idStore, bool add)
        {
            var set = this._inventoryModeStores;
	        if(add)
	            set.Add(idStore);
	        else
		        set.Remove(idStore);

            Update(InventoryModeStoreTag, Util.SerializedJson(set));

            BroadcastInventoryMode(idStore);
        }

        public void SetInventoryBackStoreMode(int idStore, bool add)
        {
	        var set = this._inventoryModeStoresBackstoreMode;
	        if (add)
		        set.Add(idStore);
	        else
		        set.Remove(idStore);

	        Update(InventoryModeBackStoreTag, Util.SerializedJson(set));

            BroadcastInventoryMode(idStore);
        }
        HashSet<int> _inventoryModeStores;

        public string PayPal => Get(PayPalTag);
        
        public int IdStoreDefault { get; set; }
        public int IdStore { get { return IdStoreDefault; } set { IdStoreDefault = value; } }
        public bool EnableReferrals { get; set; }
        public string Referrals { get; set; }

        public bool EnableAutoDeleteProduct { get; set; }
        public int NbDaysToConsiderTransferLate { get; set; }

        public string HomePageMessageFr { get; set; }
        public string HomePageMessageEn { get; set; }
        public string HomePageMessage2Fr { get; set; }
        public string HomePageMessage2En { get; set; }
        public string HomePageMessage3Fr { get; set; }
        public string HomePageMessage3En { get; set; }
        public string GoogleAnalyticCode { get; set; }

        public string GoogleTagManager { get; set; } // GTM-XXXXX
        public string GoogleAnalytic4 { get; set; } // G-XXXXXXXXXX
        public string GoogleSiteTag { get; set; } // UA-XXXXXXX, G-XXXXXXXXXX
        public string GoogleAdsConversionId { get; set; } // AW-XXXXXXXX
        public string GoogleAdsConversionLabel { get; set; } // AW-XXXXXXXX

        public bool IsGoogleConfigured => !String.IsNullOrWhiteSpace(GoogleTagManager) ||
                                          !String.IsNullOrWhiteSpace(GoogleSiteTag) ||
                                          !String.IsNullOrWhiteSpace(GoogleAnalytic4) ||
                                          !String.IsNullOrWhiteSpace(GoogleAnalyticCode);

        public bool CanCreateAccount { get; set; }
        
        public bool PrintTransferReceipt { get; set; }

        public bool TransferNoReStock { get; set; }

        public int BirthdayVariance => Util.StrToInt(Get(BirthdayVarianceTag));

        public bool PunchsGroupByStore { get; set; }
        public bool ModuleBulk { get; set; }
        public string ShippingCountries { get; set; }
        public double AbandonCartNbHours { get; set; }
        public int MatrixMaxElementBeforeDropDown { get; set; }
        public bool SupplierOrderPrintGroupByBrand { get; set; }
        public bool SupplierOrderPrintCode
        {
            get { return Util.StrToBool(Get(SupplierOrderPrintCodeTag), true); }
            set { Update(SupplierOrderPrintCodeTag, value.ToString()); }
        }
        public bool SupplierOrderPrintCost
        {
            get { return Util.StrToBool(Get(SupplierOrderPrintCostTag), true); }
            set { Update(SupplierOrderPrintCostTag, value.ToString()); }
        }
        public bool SupplierOrderPrintBarCode
        {
            get { return Util.StrToBool(Get(SupplierOrderPrintBarCodeTag), true); }
            set { Update(SupplierOrderPrintBarCodeTag, value.ToString()); }
        }
        public bool SupplierOrderPrintVolume
        {
            get { return Util.StrToBool(Get(SupplierOrderPrintVolumeTag)); }
            set { Update(SupplierOrderPrintVolumeTag, value.ToString()); }
        }

        public bool EnableRegion { get; set; }

        private string MonerisEnableTag => "_MonerisEnable";
        public bool MonerisEnable
        {
            get => Util.StrToBool(Get(MonerisEnableTag));
            set => Update(MonerisEnableTag, value.ToString());
        }

        private string MonerisDemoModeTag => "_MonerisDemoMode";
        public bool MonerisDemoMode
        {
            get => Util.StrToBool(Get(MonerisDemoModeTag));
            set => Update(MonerisDemoModeTag, value.ToString());
        }
        private string MonerisClientIdTag => "_MonerisClientId";
        public string MonerisClientId
        {
            get => Get(MonerisClientIdTag);
            set => Update(MonerisClientIdTag, value);
        }

        private string MonerisApiKeyTag => "_MonerisApiKey";
        public string MonerisApiKey
        {
            get => Get(MonerisApiKeyTag);
            set => Update(MonerisApiKeyTag, value);
        }

        private string SquareEnableTag => "_SquareEnable";
        public bool SquareEnable
        {
            get => Util.StrToBool(Get(SquareEnableTag));
            set => Update(SquareEnableTag, value.ToString());
        }

        private string SquareApiKeyTag => "_SquareApiKey";
        public string SquareApiKey
        {
            get => Get(SquareApiKeyTag);
            set => Update(SquareApiKeyTag, value);
        }

        public bool SezzelEnable => Util.StrToBool(Get("_SezzelEnable"));
        public string SezzelPublicKey => Get("_SezzelPublicKey");
        public string SezzelPrivateKey => Get("_SezzelPrivateKey");
        public bool SezzelSandBox => Util.StrToBool(Get("_SezzelSandBox"));

        private readonly string MySqlDatabaseTag = "_MySqlDatabase";
        public string MySqlDatabase
        {
	        get => Get(MySqlDatabaseTag);
	        set
	        {
		        // Equal values return early so no write, broadcast or log happens. The same check
		        // appears in the two setters below.
		        if (value == MySqlDatabase)
			        return;
		        Update(MySqlDatabaseTag, value);
	        }
        }
        private readonly string MySqlUsernameTag = "_MySqlUsername";
        public string MySqlUsername
        {
	        get => Get(MySqlUsernameTag);
	        set
	        {
		        if (value == MySqlUsername)
			        return;
		        Update(MySqlUsernameTag, value);
	        }
        }
        private readonly string MySqlPasswordTag = "_MySqlPassword";
        public string MySqlPassword
        {
	        get => Get(MySqlPasswordTag);
	        set
	        {
		        if (value == MySqlPassword)
			        return;
		        Update(MySqlPasswordTag, value);
	        }
        }

        public bool DisableBirthdayDay => Util.StrToBool(Get(DisableBirthdayDayTag));

        public bool EnableBirthdayYear => Util.StrToBool(Get(EnableBirthdayYearTag));

        /// <summary>
        /// Saved with an invariant day/abbreviated-month/four-digit-year format so parsing does not
        /// depend on the server culture. An unchanged value is not re-saved.
        /// </summary>
        public DateTime QboDateSync
        {
            get => _qboDateSync;
            set
            {
	            if (value == _qboDateSync)
		            return;
	            _qboDateSync = value;
	            Update(QboDateSyncTag, value.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public string EmailSupplierOrder => Get(EmailSupplierOrderTag);
        public bool EmailSupplierOrderBcc => Util.StrToBool(Get("_EmailSupplierOrderBcc"));
        public bool DoNoRequestPayement => Util.StrToBool(Get("_DoNoRequestPayement"));
        public string VariableGeneric1 => Get("_VariableGeneric1");
        public bool UrlRedirect => Util.StrToBool(Get("_UrlRedirect"));
        public bool ReservationItemCheckedWhenAdded => false;
        public bool TmpPage { get; set; }
        public string UrlExternal => Get("_UrlExternal");
        public int BrandLeadingBonus => Util.StrToInt(Get("BrandLeadingBonus"));
        public bool RefDisplayWelcome => GetBool(RefDisplayWelcomeTag, true);
        public bool CanViewSiteAnonymous => GetBool("_CanViewSiteAnonymous", true);


        /// <summary>
        /// Lazy singleton. Without a connection string it builds defaults only. A database failure
        /// is logged and rethrown and leaves _instance null, so the next access retries the load.
        /// </summary>
        public static Settings Current
		{
			get
			{
				lock (_instanceLock)
				{
				if (_instance == null)
				{
					if (Sql.SqlConnectionString == null)
					{
                        _instance = new Settings();
                        SetDefaultSetting();
					}
					else
					{
						try
						{
							var settings = new Settings();

                            using (SqlConnection cn = Sql.GetConnection())
							{
								// Loads every row into KeyValues before parsing, so all defaults
								// and derived values are computed from the full set.
								System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("select * from settings (nolock)", cn);
								using (SqlDataReader dr = cmd.ExecuteReader())
								{
									while (dr.Read())
									{
										string key = (string)dr["key"];
										string val = (string)dr["value"];
										settings.KeyValues[key] = val;
									}
								}
                            }

                            // _instance is assigned before parsing because parsing can call
                            // Update, which works on this instance.
                            _instance = settings;
                            _instance.ParseAllAndSetDefault();
						}
						catch (Exception ex)
						{
							ExceptionLog.Log("Error while getting the setting", ex);
							throw;
						}
					}
                    
				}

				return _instance;
				}
			}
		}

        /// <summary>
        /// Replaces any loaded instance with defaults and marks the process as an admin task.
        /// </summary>
        public static void SetDefaultSetting()
        {
            _instance = new Settings();
            Settings.IsAdminTask = true;
            _instance.ParseAllAndSetDefault();
            Tax.SetDefaultTaxToCaching();
        }

		/// <summary>
		/// Copies stored strings into typed members, applying defaults where a key is missing. The
		/// admin database is skipped entirely, which leaves members such as the inventory sets
		/// unset.
		/// </summary>
		private void ParseAllAndSetDefault()
		{
			if (AdminDatabaseName.Equals(Sql.DatabaseName, StringComparison.CurrentCultureIgnoreCase))
				return;

			Get("ProductCodeUsingBarCode", bool.TrueString);
			Authentication = Get(AuthenticationTag);
			IdCompany = Util.StrToInt(Get("IdCompany"));
			// A zero company id is looked up remotely by the Authentication guid and persisted
			// once found. A failure is only logged and the id stays 0. The persisting Update
			// re-enters this method with a non-zero id, so there is no second lookup.
			if (IdCompany == 0)
			{
				try
				{
					var w = new WebClient();
					IdCompany = Util.StrToInt(w.DownloadString(UrlBaseAdmin + "/api/company/id?guid=" + Authentication));
					if (IdCompany != 0)
						Update("IdCompany", IdCompany.ToString());
				}
				catch (Exception e)
				{
					ExceptionLog.Log("Failed to retrieve IdCompany", e);
				}
			}
			IdCompanyForImages = Util.StrToInt(Get("IdCompanyForImages"));

			Name = Get(NameTag);
			Email = Get(EmailTag);
            Phone = Get("_Phone");
            Address = Get("_Address");
            AddressLink = Get("_AddressLink");
            IsEmailVisible = Util.StrToBool(Get("_IsEmailVisible", "True"));
            EmailOnInternetOrder = Get("EmailOnInternetOrder");
            Version = Util.StrToInt(Get("Version"));
			VersionRequired = Util.StrToInt(Get(VersionRequiredTag));

			NewsletterSubscribeByDefault = Util.StrToBool(Get("NewsletterSubscribeByDefault", "True"));

			ModuleBulk = Util.StrToBool(Get("ModuleBulk"));
			IdStickerDefault = Util.StrToInt(Get("IdStickerDefault"));
            Get("FlagRed", bool.TrueString);
            FlagRedIncreaseOnly = Util.StrToBool(Get("FlagRedIncreaseOnly"));
			FlagYellow = Get("FlagYellow", "Drapeau jaune");
			FlagGreen = Get("FlagGreen");
			FlagPurple = Get("FlagPurple");
			HomePageSettings = Get(HomePageSettingsTag);
            if (!string.IsNullOrWhiteSpace(HomePageSettings))
            {
                // Removes the two-character text backslash-t, not real tab characters.
                HomePageSettings = HomePageSettings.Replace("\\t", "");
            }

            Bilingual = Util.StrToBool(Get(BilingualTag));
			DefaultLangFr = Util.StrToBool(Get("DefaultLangFr", bool.TrueString));

			GroupBy = (GroupProductBy)Util.StrToInt(Get("GroupBy",((int)GroupProductBy.Description).ToString()));
            GroupProductOnline = Util.StrToBool(Get("_GroupProductOnline", bool.TrueString));
            GroupInactifProduct = Util.StrToBool(Get("GroupInactifProduct"));

			PunchsGroupByStore = Util.StrToBool(Get(PunchGroupByStoreTag), true);
            DisableWebSite = Util.StrToBool(Get(DisableWebSiteTag));
            ShippingCountries = Get(ShippingCountriesTag, "CA");

            BccAdminInvoice = Util.StrToBool(Get(BccAdminInvoiceTag));

            UrlCallBackReservation = Get("_UrlCallBackReservation");

			EnablePoints = Util.StrToBool(Get(StampTag));
			PointsCanBeUseOnline = Util.StrToBool(Get("_PointsCanBeUseOnline", bool.TrueString));
            PointsReceived = Util.StrToInt(Get("PointsReceived", "1"));
            if (EnablePoints)
			{
				// Points stay enabled only when all four rates are non-zero, which avoids zero
				// divisors or zero-point exchanges. Otherwise the stored flag is switched off. The
				// re-entrant parse then sees it disabled and does not repeat this.
				if (StampReceiveEvery == 0 || PointsReceived == 0 || StampExchangeNb == 0 || StampExchangeValue == 0)
				{
					EnablePoints = false;
					Update(StampTag, false.ToString());
				}
			}
			PointsIfAllGroupsGivePoints = Util.StrToBool(Get("PointsIfAllGroupsGivePoints", bool.TrueString));
			PointsWarningIfCustomerCanUsePoints = Util.StrToBool(Get("PointsWarningIfCustomerCanUsePoints", bool.TrueString));
			PointsGivenOnline = Util.StrToBool(Get("PointsGivenOnline", bool.TrueString));
			PointRebateIncludedTx = Util.StrToBool(Get("PointRebateIncludedTx"));
            PreventAddToCartIfOutOfStock = Util.StrToBool(Get(PreventAddToCartIfOutOfStockTag));
			AttributValueVisibleMax = Util.StrToInt(Get(AttributValueVisibleMaxTag), 7);
			NotDisplayWebSiteDefault = Util.StrToBool(Get(NotDisplayWebSiteDefaultTag));
			ProductMatrixIncludeMultipleDimensionChange = Util.StrToBool(Get(ProductMatrixIncludeMultipleDimensionChangeTag));
			ProductNbSuggestions = Util.StrToInt(Get(ProductNbSuggestionsTag), 4);
			DisplayProductBarcode = Util.StrToBool(Get(DisplayProductBarcodeTag));
			DisplayProductCode = Util.StrToBool(Get(DisplayProductCodeTag));
			DisplayProductOnlineInventoryIsAllStores = Util.StrToBool(Get(DisplayProductOnlineInventoryIsAllStoresTag));
            DisplayProductPrimaryImageSize = Util.StrToInt(Get(DisplayProductPrimaryImageSizeTag), 750);

            DisplayProductCodeOnline = Util.StrToBool(Get("DisplayProductCodeOnline"));
            DisplayProductBarcodeOnline = Util.StrToBool(GetPrivate("DisplayProductBarcodeOnline"));

            InfoBoxes = Get(InfoBoxesTag);
            InfoBoxes2 = Get(InfoBoxes2Tag);
			SecurityDepositAskAlways = Util.StrToBool(Get(SecurityDepositAskAlwaysTag));
			SecurityDepositIfInStock = Util.StrToInt(Get(SecurityDepositIfInStockTag));
			SecurityDepositIfNotInStock = Util.StrToInt(Get(SecurityDepositIfNotInStockTag));

			// WebSiteOblelor keeps the configured site URL. WebSite is overridden by UrlCanonical
			// so public links use the canonical address.
			WebSite = Get(WebSiteTag);
			WebSiteOblelor = WebSite;
			var urlCanonical = Get("UrlCanonical");
			if (!string.IsNullOrWhiteSpace(urlCanonical))
				WebSite = urlCanonical;

			IdStoreDefault = Util.StrToInt(Get(DefaultStoreTag));
			ImagesExternal = Util.StrToBool(Get("ImagesExternal"));
			NbProductsPerPage = Util.StrToInt(Get(NbProductsPerPageTag), 24);
			GoogleAnalyticCode = Get(GoogleAnalyticTag);

            GoogleTagManager = Get("_GoogleTagManager");
            GoogleAnalytic4 = Get("_GoogleAnalytic4");
            GoogleSiteTag = Get("_GoogleSiteTag");
            GoogleAdsConversionId = Get("_GoogleAdsConversionId");
            GoogleAdsConversionLabel = Get("_GoogleAdsConversionLabel");

            FacebookPixel = Get(FacebookPixelTag);
            CanCreateAccount = Util.StrToBool(Get(CanCreateAccountTag), true);
            NewProductCountMax = Util.StrToInt(Get(NewProductCountMaxTag), 24);
			NewProductNbWeeks = Util.StrToInt(Get(NewProductNbWeeksTag), 4);
			NewProductCountMaxListing = Util.StrToInt(Get(NewProductCountMaxListingTag), 0);
			NewProductsTemplate = Get(NewProductsTemplateTag);
			if (string.IsNullOrWhiteSpace(NewProductsTemplate))
				NewProductsTemplate = @"<div class=""row large-gutter"">
	<div v-for=""p in productsNew"" class=""col-6 col-sm-4 col-md-3 col-lg-2 text-center"">
	<div class=""produit-image""><a :href=""p.Url""><img :src=""p.UrlImage"" :alt=""p.Title"" class=""product-image-primary""></a></div>
		<div class=""titre"">{{p.Title}}</div>
		<div class=""prix"">
			<span v-if=""p.PriceDiscount"">
				<del class=""price-original"">{{formatPrice(p.Price)}}</del> 
				<span class=""price-discount"">{{formatPrice(p.PriceDiscount)}}</span>
			</span>
			<span v-else>{{formatPrice(p.Price)}}<span v-if=p.PriceMax> - {{formatPrice(p.PriceMax)}}</span> </span>
		</div>
	</div>
</div>";
			StarProductsDescriptionFr = Get(StarProductsDescriptionFrTag);
			StarProductsDescriptionEn = Get(StarProductsDescriptionEnTag);
			StarProductsTemplate = Get(StarProductsTemplateTag);
			if (string.IsNullOrWhiteSpace(StarProductsTemplate))
				StarProductsTemplate = @"<div class=""row large-gutter"">
	<div v-for=""p in productsStar"" class=""col-6 col-sm-4 col-md-3 text-center"">
		<div class=""produit-image"">
			<a :href=""p.Url""><img :src=""p.UrlImage"" :alt=""p.Title"" class=""product-image-primary""></a>
		</div>
		<div class=""titre"">{{p.Title}}</div>
		<div class=""prix"">
			<span v-if=""p.PriceDiscount""><del class=""price-original"">{{formatPrice(p.Price)}}</del> 
				<span class=""price-discount"">{{formatPrice(p.PriceDiscount)}}</span>
			</span>
			<span v-else>{{formatPrice(p.Price)}}<span v-if=p.PriceMax> - {{formatPrice(p.PriceMax)}}</span> </span>
		</div>
	</div>
</div>";

			var linksSer = Get(LinksTag);
			if (!string.IsNullOrWhiteSpace(linksSer))
			{
				Links = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Link>>(linksSer);
			}
			else
			{
				Links = new List<Link>(0);
			}

			LinksTemplate = Get(LinksTemplateTag);
			if (string.IsNullOrWhiteSpace(LinksTemplate))
				LinksTemplate = @"<div class=""row"">
	<div v-for=""l in links"" class=""col-12 col-sm-6 col-md-4"">
	<a :href=""l.Url"" class=""link"">{{l.Title}}</a>
	</div>
</div>
";
			EnableReferrals = Util.StrToBool(Get(EnableReferralsTag));
			Referrals = Get(ReferralsTag);
			DisableQuantityMin = Util.StrToBool(Get(DisableQuantityMinTag));
			ProductDefaultHideIfOutOfStock = Util.StrToBool(Get(Settings.ProductDefaultHideIfOutOfStockTag, "True"));
            // This second read, with default true, is the value DisplayProductCodeOnline keeps
            // after parsing.
            DisplayProductCodeOnline = Util.StrToBool(Get("DisplayProductCodeOnline"), true);
            DisplaySupplierCode = Util.StrToBool(Get("DisplaySupplierCode"));
			DisplaySupplierCodeOnline = Util.StrToBool(Get("DisplaySupplierCodeOnline"));
			SortingDefaultAttrib = Util.StrToInt(Get("SortingDefaultAttrib"));
			SortingDefaultAttrib2 = Util.StrToInt(Get("SortingDefaultAttrib2"));
            SortingDefaultAttrib3 = Util.StrToInt(Get("SortingDefaultAttrib3"));
            PricePerStore = Util.StrToBool(Get("PricePerStore"));
            CreationAutoBuild = Util.StrToBool(Get("_CreationAutoBuild", bool.TrueString));
			CreationCostMarkup = Util.StrToInt(Get("CreationCostMarkup", "20"));
			CreationSaleMarkup = Util.StrToInt(Get("CreationSaleMarkup", "100"));
			CreationHideSubItems = Util.StrToBool(Get("_CreationHideSubItems"));
			StickerWithPriceIncludeVerificationPrice = Util.StrToBool(Get("StickerWithPriceIncludeVerificationPrice", "True"));
			StickerWithPriceIncludedNbDigits = Util.StrToInt(Get("StickerWithPriceIncludedNbDigits", StickerWithPriceIncludedNbDigitsDefaultValue.ToString()));
			NbStarProducts = Util.StrToInt(Get(NbStarProductsTag), 8);
			BannerFullWidth = Util.StrToBool(Get(BannerFullWidthTag), true);
			HideGiftCards = Util.StrToBool(Get("HideGiftCards"));
			var giftCardPattern = Get(GiftCardPatternTag);
		    // GiftCardPattern keeps its previous value when the setting is blank.
		    if (!string.IsNullOrWhiteSpace(giftCardPattern))
		        GiftCardPattern = giftCardPattern;
		    EnableAutoDeleteProduct = Util.StrToBool(Get(EnableAutoDeleteProductTag));
            NbDaysToConsiderTransferLate = Util.StrToInt(Get(NbDaysToConsiderTransferLateTag), 8);
			PrintTransferReceipt = Util.StrToBool(Get(PrintTransferReceiptTag, bool.TrueString));
			TransferNoReStock = Util.StrToBool(Get(TransferNoReStockTag));
			HomePageMessageFr = Get(HomePageMessageFrTag);
			HomePageMessageEn = Get(HomePageMessageEnTag);

            // Inventory-mode stores are held as JSON arrays of store ids. SetInventoryMode and
            // SetInventoryBackStoreMode write them back in that form.
            _inventoryModeStores = Util.ParseHash<int>(Get(InventoryModeStoreTag));
            _inventoryModeStoresBackstoreMode = Util.ParseHash<int>(Get(InventoryModeBackStoreTag));

            InventoryAjustementCategories = Get(InventoryAjustementCategoriesTag);

            // Default is 24 hours. The value is parsed as a double, so fractional hours are
            // allowed.
            AbandonCartNbHours = Util.StrToDouble(Get(AbandonCartNbHoursTag), 24);
            MatrixMaxElementBeforeDropDown = Util.StrToInt(Get("_MatrixMaxElementBeforeDropDown", "20"));
            SupplierOrderPrintGroupByBrand = Util.StrToBool(Get("_SupplierOrderPrintGroupByBrand", "True"));

            PayPalApiPassword = Get(PayPalApiPasswordTag);
            PriceIncludeTaxes = Util.StrToBool(Get("PriceIncludeTaxes"));
			AcceptPaymentAmex = Util.StrToBool(Get(AcceptPaymentAmexTag));
            AcceptPaymentNet30Days = Util.StrToBool(Get(AcceptPaymentNet30DaysTag));
            PaymentInteractEmail = Get(PaymentInteractEmailTag);
			InvoicePrintProductCategory = Util.StrToBool(Get("InvoicePrintProductCategory", bool.TrueString));
			InvoicePrintSort = Util.StrToBool(Get("InvoicePrintSort", bool.TrueString));
			EnableExpirationPerStore = Util.StrToBool(Get("EnableExpirationPerStore"));
			PaymentCashAutomaticallyEnterExactAmount = Util.StrToBool(Get("PaymentCashAutomaticallyEnterExactAmount", "True"));
			ReportStartOfWeek = Util.StrToInt(Get(ReportStartOfWeekTag, "1"));
            EnableRegion = Util.StrToBool(Get(EnableRegionTag));

			// Assigned to the field directly, bypassing the QboDateSync setter so parsing never
			// triggers a save.
			_qboDateSync = Util.StrToDate(Get("_QboDateSync"));

			var paymentsToCount = Get(PaymentsCountingTag);
			if (!string.IsNullOrWhiteSpace(paymentsToCount))
			{
				// Stored as a JSON array of PaymentMethod integer values.
				var p = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(paymentsToCount);
				PaymentMethodsToCount = new HashSet<PaymentMethod>(p.Select((a)=>(PaymentMethod)a));
			}
			else
            {
				PaymentMethodsToCount = new HashSet<PaymentMethod>();
			}

			var citiesToRegions = Get("CitiesToRegions");
			if (!string.IsNullOrWhiteSpace(citiesToRegions))
			{
				CitiesToRegions = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(citiesToRegions);
			}
			CarrierSpecific = Util.StrToBool(Get("CarrierSpecific"));

            DisableWishList = Util.StrToBool(Get(DisableWishListTag));
			BrandLeading = Util.StrToBool(Get("BrandLeading"));

			var modulePortfolio = Get(ModulePortfolioSettingsTag);
			if (string.IsNullOrWhiteSpace(modulePortfolio))
			{
				ModulePortfolioSettings = new ModulePortfolioSettings();
			}
			else
				ModulePortfolioSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<ModulePortfolioSettings>(modulePortfolio);

			TaxCodeDefaultOverride = Util.StrToCharNull(Get("TaxCodeDefault"));

			InstagramUsername = Get(InstagramUsernameTag);
			InstagramNbPhoto = Util.StrToInt(Get(InstagramNbPhotoTag), 3);

			CashCountingForceOpening = Util.StrToBool(Get("CashCountingForceOpening"));
			CashCountingKeepSameBalance = Util.StrToBool(Get("CashCountingKeepSameBalance", "True"));

			// Parsed on every re-parse, so SMTP changes apply immediately.
			Smtp = SmtpConfiguration.Parse(Get(SmtpConfigurationTag));

            DropLocations = Get("DropLocations")?.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            TransportSchedule.Find();

            PickStoreEnable = Util.StrToBool(Get("_PickStoreEnable", "False"));
            PickStoreCanViewAllStore = Util.StrToBool(Get("_PickStoreCanViewAllStore", "True"));
            PickStoreCanOrderIfNotInSelectedStore = Util.StrToBool(Get("_PickStoreCanOrderIfNotInSelectedStore", "True"));
            PickStoreShowProductOtherStore = Util.StrToBool(Get("_PickStoreShowProductOtherStore"));

            GroupProductNotTangible = Util.StrToBool(Get("_GroupProductNotTangible", "False"));

            WebDisplayInventory = Util.StrToBool(Get("_WebDisplayInventory", "True"));

            InvoicePrintCustomerEmail = Util.StrToBool(Get("InvoicePrintCustomerEmail", "True"));
            InvoicePrintCustomerPhone = Util.StrToBool(Get("InvoicePrintCustomerPhone", "True"));
            InvoicePrintCustomerAddress = Util.StrToBool(Get("InvoicePrintCustomerAddress", "True"));

            TransfertCountAsInStock = Util.StrToBool(Get("TransfertCountAsInStock", "False"));
            SupplierOrderCountAsInStock = Util.StrToBool(Get("SupplierOrderCountAsInStock", "False"));
            SupplierOrderSetDateAvailable = Util.StrToBool(Get("SupplierOrderSetDateAvailable", "True"));
            SupplierOrderCountDisplay = Util.StrToBool(Get("_SupplierOrderCountDisplay", "True"));
            TransferCountDisplay = Util.StrToBool(Get("_TransferCountDisplay", "True"));

            PrintProductCode = Util.StrToBool(Get("PrintProductCode", "False"));
            PrintProductCodeEnd = Util.StrToBool(Get("PrintProductCodeEnd"));
            PrintBrand = Util.StrToBool(Get("PrintBrand", "True"));

            PromoCodeMultiple = Util.StrToBool(Get("PromoCodeMultiple"));

            WebDisplayScreenNote = Util.StrToBool(Get("_WebDisplayScreenNote"));

            ProfitAlertPercentage = Util.StrToInt(Get("ProfitAlertPercentage", "20"), 20);

            RestockPrintReservationDefault = Util.StrToBool(Get("RestockPrintReservationDefault", "True"));

            WebMatrixFilterSelectAllByDefault = Util.StrToBool(Get(WebMatrixFilterSelectAllByDefaultTag, "True"));
            ModuleAccountReceivable = Util.StrToBool(Get("ModuleAccountReceivable"));
            ReservationDatePlanned = Util.StrToBool(Get("ReservationDatePlanned"));
            ProductDefaultCanBePreOrder = Util.StrToBool(Get("ProductDefaultCanBePreOrder", "True"));
            ExportAll = Util.StrToBool(Get("ExportAll"));
            ReservationAutoDeliveryType = Util.StrToBool(Get("ReservationAutoDeliveryType", "True"));
            ReservationGenerateNip = Util.StrToBool(Get("ReservationGenerateNip", "True"));
            ReservationGenerateNipAtCreation = Util.StrToBool(Get("ReservationGenerateNipAtCreation"));
            ReservationGenerateNip4Digits = Util.StrToBool(Get("ReservationGenerateNip4Digits"));

            AllowShippingDifferentAddress = Util.StrToBool(Get(AllowShippingDifferentAddressTag), true);

            ListingSortingDefault = Util.StrToInt(Get("_ListingSortingDefault"));

            GroupByIncludeBrand = Util.StrToBool(Get("GroupByIncludeBrand", "True"));
            SummaryNbDaysAvailable = Util.StrToInt(Get("SummaryNbDaysAvailable", "15"));
            TmpPage = Util.StrToBool(Get("_TmpPage"));
            FacebookChat = Get("_FacebookChat");

            // Defaults to the in-store ProductTitle format when no web format is stored.
            ProductTitleWeb = (DisplayTitleFormat)Util.StrToInt(Get(ProductTitleWebTag), (int)ProductTitle);
            PaymentOnlineMaxTriedPerHour = Util.StrToInt(Get("_PaymentOnlineMaxTriedPerHour", "5"));

            GetPrivate("Recaptcha", "{}");

            // This private-key read overrides the earlier CanCreateAccount value from
            // CanCreateAccountTag.
            CanCreateAccount = Util.StrToBool(GetPrivate("CanCreateAccount", bool.TrueString));

            IsSearchFuzzyEnable = Util.StrToBool(Get(IsSearchFuzzyEnableTag, bool.TrueString));
        }

		protected void Commit(string key, string value)
		{

		}

        public static void CacheRemove()
        {
           
        }

        /// <summary>
        /// Both prefixes are "_", so every GetPrivate/SetPrivate key is also a private key that is
        /// never broadcast.
        /// </summary>
        public const string PrivateFieldPrefix = "_";
        private const string PrefixServerSetting = "_";

        public string GetPrivate(string key, string defaultValue = null)
        {
	        return Get(PrefixServerSetting + key, defaultValue);
        }

        public void SetPrivate(string settingKey, string serializeObject)
        {
	        Update(PrefixServerSetting + settingKey, serializeObject);
        }
        
        public string Get(Tag settingTag)
        {
	        return Get(settingTag.ToString());
        }

        public const string AdminDatabaseName = "OblelorAdmin";
        public const string UrlBaseAdmin = "https://invoicing.example";

        public const string JavascriptCustomPath = "/js/oblelor-custom.js";
        public const string CssCustomPath = "/css/oblelor-custom.css";
        public const string CssInvoiceCustomPath = "/css/oblelor-custom-invoice.css";

        public const string LinksTag = "_Links";
        public const string LinksTemplateTag = "_LinksTemplate";

        public bool DisplaySupplierCodeOnline;

		public bool PaymentCashAutomaticallyEnterExactAmount;

		public const string SmtpConfigurationTag = "_SMTP";
		public SmtpConfiguration Smtp;

		public HashSet<PaymentMethod> PaymentMethodsToCount;
		private BamboraSettings _Bambora;
        private ShipDayModuleSettings _ShipDayModuleSettings;

        private readonly string SupplierOrderPrintCodeTag = "_SupplierOrderPrintCode";
        private readonly string SupplierOrderPrintCostTag = "_SupplierOrderPrintCost";
        private readonly string SupplierOrderPrintBarCodeTag = "_SupplierOrderPrintBarCode";
        private readonly string SupplierOrderPrintVolumeTag = "_SupplierOrderPrintVolume";

        public const string AttributValueVisibleMaxTag = "_AttributValueVisibleMax";

        public int Version;
		public int VersionRequired;

		private const string QboDateSyncTag = "_QboDateSync";
		private DateTime _qboDateSync;

		public const string EmailSupplierOrderTag = "_EmailSupplierOrder";
		public const string RefDisplayWelcomeTag = "_RefDisplayWelcome";
	}
}
