using System;
using System.Collections.Generic;
using Pos.Shared;
using System.Linq;
using Newtonsoft.Json;
using System.Web;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using Oblelor.Database;
using WebSite;
using static WebSite.Models.ListingApi;

namespace Pos.Shared
{
	public partial class ProductListing
	{
		/// <summary>
		/// This is the key type of AttributFilters. Two entries are equal when both the attribute
		/// id and the value match.
		/// </summary>
		public struct IdAttributValue
		{
			public int IdAttribut;
			public ushort Value;

			public IdAttributValue(int idAttribut, ushort value)
			{
				IdAttribut = idAttribut;
				Value = value;
			}

            #region Standard / generated code

			public bool Equals(IdAttributValue obj)
			{
				return IdAttribut == obj.IdAttribut && Value == obj.Value;
			}

			public override int GetHashCode()
			{
				// For (5, 3): 5*397 = 1985, then 1985 ^ 3 = 1986.
				return IdAttribut * 397 ^ Value.GetHashCode();
			}

			#endregion
		}

		public Oblelor.IDatabase Db { get; }

		private const int MaxFilterDisplay = 5;

		public bool IsNew { get; set; }
		public bool IsLiquidation { get; set; }
		public bool IsDiscount { get; set; }
		public bool IsPromos { get; set; }
		public HashSet<int> IdBrands;
		public bool IsInStock { get; set; }
		public bool IsValid { get; set; }
		private const string NewProductFr = "Nouveautes";
		private const string NewProductEn = "Latest";
		private const string DiscountFr = "Rabais";
		private const string DiscountEn = "Discount";
		public const string Liquidation = "Liquidation";
		public const string Promos = "Promos";
		private const string InStockFr = "EnInventaire";
		private const string InStockEn = "InStock";
		public const string CategoryUrlPrefix = "c";

		public PriceRange PriceFilter { get; set; }
		public string SearchQuery { get; set; }
		public string Lang { get; set; }

		private int _filterPriceMin;
		private int _filterPriceMax;

		public HashSet<IdAttributValue> AttributFilters { get; set; }

		public bool IsFavorite { get; set; }
		public bool IsFilterAvailableInStore { get; set; }
		public int FilterAvailableInStore { get; set; }

		/// <summary>
		/// This is a weighted count used to decide nofollow. Price, search, attribute and store
		/// filters weigh 2, so any one of them alone already counts as "more than one". Each
		/// selected brand counts separately. IdCategory 1 is the root and does not count. Sorting
		/// counts only when it differs from both Default and the configured default.
		/// </summary>
		public int NbFilter => (IsNew ? 1 : 0)
		                + (IdCategory > 1 ? 1 : 0)
		                + (IsDiscount ? 1 : 0)
		                + (IsInStock ? 1 : 0)
		                + (IsLiquidation ? 1 : 0)
		                + (IsPromos ? 1 : 0)
		                + (PriceFilter.IsDefined ? 2 : 0)
		                + (IdBrands == null ? 0 : IdBrands.Count)
		                + (IdPromotion != 0 ? 1 : 0)
		                + (IsSearchQueryDefined ? 2 : 0)
		                + (Sorting != ProductListSorting.Default && (int)Sorting != Db.Settings.ListingSortingDefault ? 1 : 0)
		                + (AttributFilters != null && AttributFilters.Count() > 0 ? 2 : 0)
		                + (IsFilterAvailableInStore ? 2 : 0) 
		                + (IsFavorite ? 1 : 0);

		public bool HasMoreThanOneFilter => NbFilter > 1;


		/// <summary>
		/// The set is created on first use, and adding an existing pair changes nothing.
		/// </summary>
		public void AttributFilterAdd(int idAttribut, ushort value)
		{
			if (AttributFilters == null)
			{
				AttributFilters = new HashSet<IdAttributValue>();
			}
			AttributFilters.Add(new IdAttributValue(idAttribut, value));
		}

		public void AttributFilterRemove(int idAttribut, ushort value)
		{
			AttributFilters?.Remove(new IdAttributValue(idAttribut, value));
		}

		public bool AttributFilterContains(int idAttribut, ushort value)
		{
			return AttributFilters != null && AttributFilters.Contains(new IdAttributValue(idAttribut, value));
		}

		public bool AttributFilterContains(int idAttribut)
		{
			return AttributFilters != null && AttributFilters.Any(a => a.IdAttribut == idAttribut);
		}

		private List<SearchResult> _productsSearchResult;


		/// <summary>
		/// Without a current order the list price is used.
		/// </summary>
		public decimal GetPriceOf(Product p)
		{
			if (SessionVariable.CurrentOrder == null)
			{
				return p.Price;
			}
			return SessionVariable.CurrentOrder.GetPriceOf(p);
		}

		private List<SearchResult> ComputeProductList()
		{
			// The result is memoized per instance. Changing a filter after the first Products or
			// Count call does not change the list, which is why derived listings are built on a
			// Clone, which starts with no cache.
			if (_productsSearchResult != null)
			{
				return _productsSearchResult;
			}
			var productList = new List<SearchResult>();

			IEnumerable<Product> products = new Oblelor.DatabaseProduct(Db.Products, Db.Settings).Find();

			var idBrands = IdBrands;
			if (idBrands != null && idBrands.Count > 0)
			{
				products = products.Where(p => IdBrands.Contains(p.IdCategoryBrand));
			}

			if (IdCategory > 1)
			{
				products = products.Where(p => p.IdCategoriesComplete.Contains(IdCategory));
			}

			if (IsNew)
			{
				// New products are only listed if they can be ordered, whether in stock or allowed
				// out of stock.
				products = products.Where(p => p.IsNewProduct() && (p.CanBeAddToCartIfOutOfStock || p.IsInStock(null)));
			}
			// Every filter below dereferences order, and GetIdGroups is always called, so a
			// current order is required here even though GetPriceOf tolerates its absence.
			var order = SessionVariable.CurrentOrder;
			if (IsDiscount)
			{
				products = products.Where(p => order.GetBestPromotion(p).IsDicount);
			}

			if (IsInStock)
			{
				products = products.Where(p => p.IsInStock(order));
			}

			if (IsLiquidation)
			{
				products = products.Where(p => order.GetBestPromotion(p).IsLiquidation);
			}

			if (AttributFilters != null)
			{
				// Values of the same attribute are OR'd, and different attributes are AND'd. For
				// example, color red or blue, and size M.
				foreach (var group in AttributFilters.GroupBy(at => at.IdAttribut))
				{
					var idAttrib = group.Key;
					var attrib = Db.Attributs.Cache(idAttrib);
					products = products.Where(p => group.Any(idAttributValue => p.IsAttributSetOrInherited(attrib, idAttributValue.Value, true)));
				}
			}

			// Check StoreAvailableView based on selected store
			int filterStoreCanBeView = 0;
			if (DatabaseInterface.IsMultipleStore && order.IdStore != 0 && Db.Settings.PickStoreEnable)
			{
				filterStoreCanBeView = order.IdStore;
			}
			// This assigns to the property itself, not a local. Later ToUrl, NbFilter and
			// RenderRemoveFilters calls on this instance therefore see the store filter as active.
			if (filterStoreCanBeView != 0 && Db.Settings.PickStoreCanViewAllStore && !Db.Settings.PickStoreShowProductOtherStore)
			{
				// Force to show only product available in store if user pick a store and user can see all store
				IsFilterAvailableInStore = true;
			}
			if (IsFilterAvailableInStore)
			{
				products = products.Where(p => p.Type == ProductType.NonInventoryProduct
				                               || p.QtyAvailableOnline(order.IdStore) > 0);
			}
			else if (filterStoreCanBeView != 0)
			{
				// if setting to prevent add to cart if out of stock is ON (only in this case)
				// that mean we are currently filtering only on product available
				// in the picked store
				if (FilterAvailableInStore == -1)
				{
					FilterAvailableInStore = Db.Settings.IdStoreDefault;
				}
				if (Db.Settings.PreventAddToCartIfOutOfStock)
				{
					int idStore = order.IdStore;
					products = products.ToList();
					order.IdStore = FilterAvailableInStore;
					products = products.Where(p => p.CanBeAddedToCart(order)).ToList();
					order.IdStore = idStore;
				}
			}

			if (filterStoreCanBeView != 0)
			{
				products = products.Where(p => p.CanViewByStoreEffective(filterStoreCanBeView));
			}

			if (IsFavorite)
			{
				products = products.Where(p => p.IsFavorite);
			}

			var customerGroups = order.GetIdGroups();
			products = products.Where(p => p.CanViewByGroupEffective(customerGroups));

			if (IdPromotion != 0)
			{
				var promo = DatabaseInterface.GetPromotion(IdPromotion);
				// An unknown or expired promotion yields an empty listing rather than ignoring the
				// filter.
				if (promo == null || promo.IsExpired())
				{
					products = Enumerable.Empty<Product>();
				}
				else
				{
					products = products.Where(p => promo.IsAffecting(p));
				}
			}
			else if (IsPromos)
			{
				products = products.Where(p => order.GetBestPromotion(p).SinglePercentage > 0);
			}

			if (PriceFilter.IsDefined)
			{
				products = products.Where(p => PriceFilter.IsPriceInside(GetPriceOf(p)));
			}

			if (IsSearchQueryDefined)
			{
				var query = new SearchQuery(SearchQuery, Db.Settings.IsSearchFuzzyEnable);
				int maxScore = 0;
				var w = new Stopwatch();
				w.Start();
				foreach (var Product in products)
				{
					var score = Product.ComputeSearchScore(query);
					// A score of 0 or 1 is treated as no match.
					if (score > 1)
					{
						productList.Add(new SearchResult(Product, score));
						maxScore = Math.Max(maxScore, score);
					}
				}
				// Results below a fifth of the best score are dropped, but never those scoring 10
				// or more. With maxScore 60 the cutoff is 12, so only scores under 10 go. With
				// maxScore 30 the cutoff is 6. At maxScore 4 or less nothing is pruned.
				if (maxScore > 4)
				{
					productList.RemoveAll(r => r.Score < maxScore / 5 && r.Score < 10);
				}
			}
			else
			{
				productList = products.Select(p => new SearchResult(p, 0)).ToList();
			}
			if (Db.Settings.GroupProducts && Db.Settings.GroupProductOnline)
			{
				var byKey = new Dictionary<string, SearchResult>();
				// Sorting by score first makes the best-scoring product of each group the one kept
				// as the group's entry. The others are folded into it through AddProduct.
				if (IsSearchQueryDefined)
				{
					productList = productList.OrderByDescending(sr => sr.Score).ToList();
				}
				foreach (var searchResult in productList)
				{
					var groupKey = searchResult.Pro.GroupByKeyOnline;
					if (byKey.TryGetValue(groupKey, out SearchResult sr))
					{
						sr.AddProduct(searchResult.Pro);
					}
					else
					{
						byKey.Add(groupKey, searchResult);
					}
				}
				productList = byKey.Values.ToList();
			}
			return productList;
		}

		public IEnumerable<Product> Products
		{
			get
			{
				_productsSearchResult = ComputeProductList();
				return _productsSearchResult.Select(sr => sr.Pro);
			}
		}

		/// <summary>
		/// Facet bounds ignore the current price filter so the slider can show the full price
		/// range.
		/// </summary>
		private IEnumerable<Product> GetProductListNoPriceFiltered()
		{
			if (PriceFilter.IsDefined)
			{
				var clone = Clone();
				clone.PriceFilter = new PriceRange();
				return clone.Products;
			}
			return Products;
		}

		public int Count
		{
			get
			{
				_productsSearchResult = ComputeProductList();
				return _productsSearchResult.Count;
			}
		}

		public bool IsFrench => Lang != null && Lang.Equals("fr", StringComparison.CurrentCultureIgnoreCase);

		string GetCategoryTitle(Category c) { return c.GetTitle(Lang); }
		string GetCategoryTitleFull(Category c) { return c.GetTitleFull(Lang); }


		public ProductListing(Oblelor.IDatabase db)
		{
			Lang = Oblelor.Culture.Lang;
			Db = db;
		}

		public void AddBrand(int idBrand)
		{
			if (IdBrands == null)
			{
				IdBrands = new HashSet<int>();
			}
			IdBrands.Add(idBrand);
		}

		public bool ContainsBrand(int idBrand)
		{
			if (IdBrands == null)
			{
				return false;
			}
			return IdBrands.Contains(idBrand);
		}

		private ProductListing()
        {
		}


		public string AbsolutePath { get; set; }
		public int IdCategory { get; set; }
		public int Page { get; set; }
		public int IdPromotion { get; set; }
		public ProductListSorting Sorting { get; set; }

		private static string AddStringTruncateWithSafeCharacter(string input)
		{
			return Util.CleanString(Util.StringTrimMaxLength(input, 100));
		}

		public List<Link> GetBreadcumbLinks(bool linkLast = false)
		{
			var links = new List<Link>();
			var category = Db.Categories.Get(IdCategory);
			if (category == null)
			{
				return null;
			}

			int count = 0;
			while (category.Id > 1)
			{
				string url = category.GetUrl(null);
				// The link for the current page's own category is left blank unless linkLast is
				// set.
				if (ToUrl() == url && !linkLast)
				{
					url = null;
				}
				links.Insert(0, new Link
					{
						Title = category.Title,
						Url = url
					});
				category = Db.Categories.Get(category.IdParent);
				// The post-increment check stops the walk after 12 links at most, which guards
				// against cyclic parents.
				if (count++ > 10 || category == null)
				{
					break;
				}
			}
			return links;
		}

		public ProductListing(string path, Oblelor.IDatabase db)
			: this(db)
		{
			if (path != null)
			{
				ParsePath(path);
			}
		}

		/// <summary>
		/// The expected shape is /xx/segment/segment… with parts[0] empty from the leading slash.
		/// If parts[1] is not exactly two letters, parsing stops before Sorting or IsValid are set.
		/// With fewer than three parts Lang keeps its culture value and the segments are still
		/// scanned.
		/// </summary>
		private void ParsePath(string path)
		{
			AbsolutePath = path;
			string pathWithoutQueryString = path;
			int indexQueryString = path.IndexOf('?');
			if (indexQueryString != -1)
			{
				pathWithoutQueryString = path.Substring(0, indexQueryString);
			}
			var parts = pathWithoutQueryString.Split('/');
			if (parts.Length >= 3)
			{
				var l = parts[1];
				if (l.Length != 2)
				{
					return;
				}
				Lang = l;
			}
			// The configured default is set before the segments so that a sort segment can
			// override it.
			Sorting = (ProductListSorting) Db.Settings.ListingSortingDefault;
			foreach (var part in parts.Skip(2))
			{
				// An "images" segment ends parsing, and IsValid stays false.
				if (part.Equals("images", StringComparison.CurrentCultureIgnoreCase))
				{
					return;
				}
				var lastDash = part.LastIndexOf('-');

				// URL pages are 1-based and Page is 0-based. "page3" gives Page 2, and "page0"
				// stays 0.
				if (part.StartsWith("page") && part.Length <= 6)
				{
					Page = UtilWeb.FindNumberAfter("page", part, 0);
					if (Page > 0)
					{
						Page--;
					}
				}
				else if (part == ProductListSortingParsing.ByPriceFr || part == ProductListSortingParsing.ByPriceEn)
				{
					// Sort segments are ignored once a search is known. A search segment that
					// comes later also resets Sorting to Default, so search listings keep score
					// order whichever comes first.
					if (IsSearchQueryDefined)
					{
						continue;
					}
					Sorting = ProductListSorting.ByPriceAscending;
				}
				else if (part == ProductListSortingParsing.ByPriceDescFr || part == ProductListSortingParsing.ByPriceDescEn)
				{
					if (IsSearchQueryDefined)
					{
						continue;
					}
					Sorting = ProductListSorting.ByPriceDescending;
				}
				else if (part == ProductListSortingParsing.ByDateFr || part == ProductListSortingParsing.ByDateEn)
				{
					if (IsSearchQueryDefined)
					{
						continue;
					}
					Sorting = ProductListSorting.ByDate;
				}
				else if (part == ProductListSortingParsing.ByManufacturerFr || part == ProductListSortingParsing.ByManufacturerEn)
				{
					if (IsSearchQueryDefined)
					{
						continue;
					}
					Sorting = ProductListSorting.ByBrand;
				}
				else if (part == ProductListSortingParsing.ByNameFr || part == ProductListSortingParsing.ByNameEn)
				{
					if (IsSearchQueryDefined)
					{
						continue;
					}
					Sorting = ProductListSorting.ByName;
				}
				else if (part == NewProductFr || part == NewProductEn)
				{
					IsNew = true;
				}
				else if (part == DiscountFr || part == DiscountEn)
				{
					IsDiscount = true;
				}
				else if (part == InStockFr || part == InStockEn)
				{
					IsInStock = true;
				}
				else if (part.Equals(Liquidation, StringComparison.CurrentCultureIgnoreCase))
				{
					IsLiquidation = true;
                }
				else if (part.Equals(Promos, StringComparison.CurrentCultureIgnoreCase))
				{
					IsPromos = true;
                }
                else if (part == "w")
				{
					IsFavorite = true;
				}
				else if (lastDash > 0 && lastDash < part.Length - 1)
				{
					// A "-s-1" segment has '1' after its last dash, so no type branch below
					// matches and only the liquidation promotion id is kept.
					if (part.EndsWith("-s-1"))
					{
						IdPromotion = Promotion.IdPromotionLiquidation;
					}
					char what = part[lastDash + 1];
					if (what == 'c')
					{
						// The id may name either a category or a brand. Any other category type is
						// ignored.
						int idCat = UtilWeb.FindNumberAfter(CategoryUrlPrefix, part, lastDash);
						var cat = Db.Categories.Get(idCat);
						if (cat != null)
						{
							if (cat.Type == CategoryType.Category)
							{
								IdCategory = cat.Id;
							}
							else if (cat.Type == CategoryType.Brand)
							{
								AddBrand(idCat);
							}
						}
					}
					else if (what == 's')
					{
						IdPromotion = UtilWeb.FindNumberAfter("s", part, lastDash);
					}
					else if (what == 'b')
					{
						// take last part (on multiple -b... in text)
						string pattern = @"^[\S]+-b[\d]+$";
						if (Regex.IsMatch(part, pattern))
						{
							AddBrand(UtilWeb.FindNumberAfter("b", part, lastDash));
						}
					}
					else if (what == 'r')
					{
						// The range is "min-rmax", for example "20-r100" gives 20 to 100. A
						// non-numeric min parses as 0.
						int.TryParse(part.Substring(0, lastDash), out int idLastDash);
						PriceFilter = new PriceRange(idLastDash, UtilWeb.FindNumberAfter("r", part, lastDash));
					}
					else if (what == 'q')
					{
						// The text before the last dash is the query. "|" stands for "&" in the
						// URL, so "a%20b|c-q" becomes "a b&c".
						SearchQuery = HttpUtility.UrlDecode(part.Substring(0, lastDash));
						SearchQuery = SearchQuery.Replace("|", "&");
						Sorting = ProductListSorting.Default;
					}
					else if (what == 'a')
					{
						// "-a12v3" gives attribute 12, value 3. The value is cast to ushort, so
						// only the low 16 bits of larger numbers are kept.
						int idAttrib = UtilWeb.FindNumberAfter("a", part, lastDash);
						if (idAttrib > 0)
						{
							ushort idValue = (ushort)UtilWeb.FindNumberAfter("v", part, lastDash + 2);
							AttributFilterAdd(idAttrib, idValue);
						}
					}
					else if (what == 'd')
					{
						// Only whether the store number is non-zero is kept, not the number
						// itself.
						int idStore = UtilWeb.FindNumberAfter("d", part, lastDash);
						IsFilterAvailableInStore = idStore != 0;
					}
				}
				else if (part == "-c1")
				{
					IdCategory = 1;
				}

				NameValueCollection urlUnescapeAndSplit = null;
				if (indexQueryString != -1)
				{
					urlUnescapeAndSplit = HttpUtility.ParseQueryString(path.Substring(indexQueryString));
				}

				// Underscore format "idCategory_page_type", for example "15_2_Category" gives
				// IdCategory 15 and Page 1. The Promotion type reads a fourth part.
				if (part.Contains("_"))
				{
					var parts2 = part.Split('_');
					if (parts2.Length >= 3)
					{
						Page = Util.StrToInt(parts2[1] , 0);
						if (Page != 0)
						{
							Page--;
						}
						var type = parts2[2];
						IdCategory = Util.StrToInt(parts2[0], 0);
						if (type == "Catégorie" || type == "Categorie" || type == "Category")
						{
						}
						else if (type == "Nouveaute" || type == "New")
						{
							IsNew = true;
						}
						else if (type == "Liquidation")
						{
							IsLiquidation = true;
						}
						else if (type == "Solde")
						{
							IsDiscount = true;
						}
						else if (type == "Promotion")
						{
							IdPromotion = UtilWeb.FindNumberAfter("", parts2[3], 0);
							IsPromos = IdPromotion != 0;
						}
					}
				}
				else if (part.StartsWith("promotion.aspx", StringComparison.CurrentCultureIgnoreCase))
				{
					IsPromos = true;
				}
				else if (part.StartsWith("discount.aspx", StringComparison.CurrentCultureIgnoreCase))
				{
					IsDiscount = true;
				}
				else if (part.StartsWith("liquidation.aspx", StringComparison.CurrentCultureIgnoreCase))
				{
					IsLiquidation = true;
				}
				else if (part.StartsWith("search.aspx", StringComparison.CurrentCultureIgnoreCase) && urlUnescapeAndSplit != null)
				{
					SearchQuery = urlUnescapeAndSplit["q"];
				}

				// The idCat query parameter is a fallback used only when no segment set a
				// category.
				if (IdCategory == 0 && urlUnescapeAndSplit != null)
				{
					IdCategory = Util.StrToInt(urlUnescapeAndSplit["idCat"], 0);
				}
			}
			// Page, sorting and language alone do not make a listing valid. At least one filter is
			// needed.
			IsValid = IdCategory != 0 || IdPromotion != 0 || IdBrands != null
			          || IsNew || IsLiquidation || IsDiscount || IsPromos || SearchQuery != null || PriceFilter.IsDefined
			          || (AttributFilters != null && AttributFilters.Count > 0)
			          || IsFilterAvailableInStore || IsFavorite;
		}

		public string ToUrlWithLang(string lang)
		{
			var clone = Clone();
			clone.Lang = lang;
			return clone.ToUrl();
		}

		public string ToUrlAtPage(int pageRequested)
		{
			if (pageRequested == Page)
			{
				return ToUrl();
			}
			var clone = Clone();
			clone.Page = pageRequested;
			return clone.ToUrl();
		}

		public string ToUrlWithBrand(int idBrand, out bool noFollow)
		{
			if (ContainsBrand(idBrand))
			{
				noFollow = HasMoreThanOneFilter;
				return ToUrl();
			}
			var clone = Clone();
			clone.AddBrand(idBrand);
			clone.Page = 0;
			noFollow = clone.HasMoreThanOneFilter;
			return clone.ToUrl();
		}

		public string ToUrlWithoutBrand(int idBrand, out bool noFollow)
		{
			if (!ContainsBrand(idBrand))
			{
				noFollow = HasMoreThanOneFilter;
				return ToUrl();
			}
			var clone = Clone();
			clone.IdBrands.Remove(idBrand);
			clone.Page = 0;
			noFollow = clone.HasMoreThanOneFilter;
			return clone.ToUrl();
		}

		/// <summary>
		/// Returns null with noFollow true for the current category or an unknown id. Attribute
		/// filters are kept as they are when moving to a direct child. Otherwise those the target
		/// category cannot carry are dropped, while attributes missing from the cache are kept.
		/// </summary>
		public string ToUrlWithCategory(int idCategory, out bool noFollow)
		{
			if (idCategory == IdCategory)
			{
				noFollow = true;
				return null;
			}
			var category = Db.Categories.Get(idCategory);
			if (category == null)
			{
				noFollow = true;
				return null;
			}
			var clone = Clone();
			clone.IdCategory = idCategory;
			if (category.IdParent != IdCategory)
			{
				if (AttributFilters != null)
				{
					foreach (var idAttributValue in clone.AttributFilters.ToArray())
					{
						var attrib = Db.Attributs.Cache(idAttributValue.IdAttribut);
						if (attrib != null && !attrib.CanBeAssignedToCategory(category))
						{
							clone.AttributFilters.Remove(idAttributValue);
						}
					}
				}
			}
			clone.Page = 0;
			noFollow = clone.HasMoreThanOneFilter;
			return clone.ToUrl();
		}

		public string ToUrlWithoutPriceRange()
		{
			var clone = Clone();
			clone.PriceFilter = new PriceRange();
			clone.Page = 0;
			return clone.ToUrl();
		}

		/// <summary>
		/// Changing the sort also drops the price filter but keeps the current page.
		/// </summary>
		public string ToUrlWithSorting(ProductListSorting sorting)
		{
			var clone = Clone();
			clone.PriceFilter = new PriceRange();
			clone.Sorting = sorting;
			return clone.ToUrl();
		}

		/// <summary>
		/// Returns null both when there are no attribute filters and when none are on this
		/// attribute. Callers treat either case as nothing to remove.
		/// </summary>
		private IEnumerable<IdAttributValue> GetFilterOnAttribute(int idAttribut)
		{
			var idsAttributValue = AttributFilters?.Where(idAttributValue => idAttributValue.IdAttribut == idAttribut).ToList();
			if (idsAttributValue != null && !idsAttributValue.Any())
			{
				return null;
			}
			return idsAttributValue;
		}

		public string ToUrlWithAttribut(int idAttrib, ushort attributValue)
		{
			var clone = Clone();
			clone.AttributFilterAdd(idAttrib, attributValue);
			clone.Page = 0;
			return clone.ToUrl();
		}

		public string ToUrlWithoutAttribut(int idAttrib, ushort attributValue)
		{
			var clone = Clone();
			clone.AttributFilterRemove(idAttrib, attributValue);
			clone.Page = 0;
			return clone.ToUrl();
		}

		public string ToUrlWithoutAttribut(int idAttribut)
		{
			if (AttributFilters == null)
			{
				return ToUrl();
			}
			var clone = Clone();
			clone.AttributFilters.RemoveWhere(a => a.IdAttribut == idAttribut);
			clone.Page = 0;
			return clone.ToUrl();
		}

		string ToUrlWithoutSearch()
		{
			var clone = Clone();
			clone.SearchQuery = null;
			clone.Page = 0;
			return clone.ToUrl();
		}

		string ToUrlWithoutNew()
		{
			var clone = Clone();
			clone.IsNew = false;
			clone.Page = 0;
			return clone.ToUrl();
		}

		string ToUrlWithoutPromo()
		{
			var clone = Clone();
			clone.IsPromos = false;
			clone.Page = 0;
			return clone.ToUrl();
		}

		public string ToUrlToogleAttrib(int idAttrib, ushort value)
		{
			if (AttributFilterContains(idAttrib, value))
			{
				return ToUrlWithoutAttribut(idAttrib, value);
			}
			return ToUrlWithAttribut(idAttrib, value);
		}

		public IEnumerable<Product> GetProductIfSetInCategory(int idCategory)
		{
			if (IdCategory == idCategory)
			{
				return Products;
			}
			var clone = Clone();
			clone.IdCategory = idCategory;
			return clone.Products;
		}

		public IEnumerable<Product> GetProductListNoBrandFiltered()
		{
			if (IdBrands == null || IdBrands.Count == 0)
			{
				return Products;
			}
			var clone = Clone();
			clone.IdBrands = null;
			return clone.Products;
		}

		public IEnumerable<Product> GetProductListNoFilterOnAttribute(int idAttribut)
		{
			var idAttrib = GetFilterOnAttribute(idAttribut);
			if (idAttrib == null)
			{
				return Products;
			}
			var clone = Clone();
			foreach (var i in idAttrib)
			{
				clone.AttributFilters.Remove(i);
			}
			return clone.Products;
		}

		public ProductListSorting GetEffectiveSorting()
		{
			if (Sorting == ProductListSorting.Default && !IsSearchQueryDefined)
			{
				 if (IsNew)
				 {
				 	return ProductListSorting.ByDate;
				 }
				return (ProductListSorting)Db.Settings.ListingSortingDefault;
			}
			return Sorting;
		}

		public List<Product> GetProductSorted()
		{
			var order = SessionVariable.CurrentOrder;
			if (IsSearchQueryDefined)
			{
				// Search results are ordered by score, then in-stock products first within equal
				// scores.
				return ComputeProductList().OrderByDescending(sr => sr.Score).ThenByDescending(sr => sr.Pro.IsInStock(order)).Select(sr => sr.Pro).ToList();
			}

			IEnumerable<Product> products = null;
			var sorting = GetEffectiveSorting();
			switch (sorting)
			{
				case ProductListSorting.ByDate:
					products = Products.OrderByDescending(p => p.DateFirstVisibleWeb);
					break;
				case ProductListSorting.ByPriceAscending:
					products = Products.OrderBy(GetPriceOf);
					break;
				case ProductListSorting.ByPriceDescending:
					products = Products.OrderByDescending(GetPriceOf);
					break;
				case ProductListSorting.ByName:
					products = Products.OrderBy(p => p.TitleWeb);
					break;
				case ProductListSorting.ByBrand:
					products = Products.OrderBy(p => p.CategoryBrandVisible, new Util.EmptyStringsAreLast()).ThenBy(p => p.CategoryStr).ThenBy(p => p.Title);
					break;
			}

			if (products != null)
			{
				return products.ToList();
			}

			// The fallback sort groups products by the first principal category that is a direct
			// child of the current one, or the root.
			var category = Db.Categories.Get(IdCategory) ?? Db.Categories.GetRoot();
			var children = category.IdChildren;

			var listForSorting = new List<ProductSortingData>(Count);
			foreach (var product in Products)
			{
				var idCat = product.IdCategoriesPrincipalComplete.Intersect(children).FirstOrDefault();
				listForSorting.Add(new ProductSortingData
				                   {
					                   Date = product.DateFirstVisibleWeb.Date,
					                   IsAvailable = product.IsInStock(order),
					                   Product = product,
					                   IdCategory = idCat,
					                   IsStar = product.IsFavorite
				                   });
			}

			return ProductSortingData.Sort(listForSorting).Select(l => l.Product).ToList();
		}

		private List<Tuple<Category, int>> GetSubCategoryWithProduct(Category categoryParent, IEnumerable<Product> products)
		{
			var r = new List<Tuple<Category, int>>();
			foreach (var cat in categoryParent.GetChildren(false))
			{
				var nb = products.Count(p => p.IdCategoriesComplete.Contains(cat.Id));
				if (nb != 0)
				{
					r.Add(new Tuple<Category, int>(cat, nb));
				}
			}
			return r;
		}

		public string RenderFilterByCategory()
		{
			var category = Db.Categories.Get(IdCategory) ?? Db.Categories.GetRoot();
			var subCatWithCount = GetSubCategoryWithProduct(category, Products);
			// A category with no subcategory holding products shows its parent's children instead.
			if (!category.IsRoot() && subCatWithCount.Count == 0)
			{
				var categoryParent = category.Db.Categories.Get(category.IdParent);
				var products = GetProductIfSetInCategory(categoryParent.Id);
				subCatWithCount = GetSubCategoryWithProduct(categoryParent, products);
				return _RenderFilterByCategory(categoryParent, subCatWithCount);
			}
			return _RenderFilterByCategory(category, subCatWithCount);
		}

		string _RenderFilterByCategory(Category currentCategory, List<Tuple<Category, int>> subCatWithCount)
		{
			var html = new StringBuilder();

			html.Append(@"<nav id=menu-filter-by-category>");

			var c = currentCategory;
			int tryCount = 0;

			var parents = new List<Category>();
			if (currentCategory.Id != 1)
			{
				parents.Add(currentCategory);
			}
			// Ancestors are walked up to IdParent 0, at most 10 lookups, then reversed so the
			// outermost comes first. Each level opens a ul/li that is closed after the subcategory
			// list.
			while (c.IdParent != 0)
			{
				c = Db.Categories.Get(c.IdParent);
				if (tryCount++ == 10 || c == null)
				{
					break;
				}
				parents.Add(c);
			}
			parents.Reverse();

			int level = 0;
			for (var i = 0; i < parents.Count; i++)
			{
				var category = parents[i];
				html.AppendFormat(@"<ul><li>");

				bool next = category != currentCategory;
				if (next)
				{
					bool noFollow;
					var url = ToUrlWithCategory(category.Id, out noFollow);
					html.AppendFormat(@"<a href=""{0}"" class=""filter-back-arrow filter-indent-{1}"" {2}>",
						url, level, noFollow ? "rel=nofollow" : null);
				}
				else
				{
					html.AppendFormat(@"<span href=""#"" class=""filter-current filter-indent-{0}"">", level);
				}
				html.Append(HttpUtility.HtmlEncode(category.Title));
				if (next)
				{
					html.Append("</a>");
				}
				else
				{
					html.Append("</span>");
				}
				level++;
			}
			html.Append(RenderSubCategory(subCatWithCount));
			for (var i = 0; i < parents.Count; i++)
			{
				html.Append("</li></ul>");
			}
			html.Append("</nav>");
			return html.ToString();
		}

		public string RenderSubCategory(List<Tuple<Category, int>> catsWithCount)
		{
			var category = Db.Categories.Get(IdCategory);
			if (category == null)
			{
				category = Db.Categories.GetRoot();
			}
			var html = new StringBuilder();
			html.AppendFormat("<ul class='filter-block filter-category'>");
			int i = 0;
			foreach (var catWithCount in catsWithCount)
			{
				var c = catWithCount.Item1;
				var nb = catWithCount.Item2;
				var classes = new List<string>();
				if (category.Id == c.Id)
				{
					classes.Add("FilterSelected");
				}
				else if (category.HasParent(c.Id))
				{
					classes.Add("FilterOpen");
				}
				bool noFollow;
				var url = ToUrlWithCategory(c.Id, out noFollow);
				html.Append(
					$"<li class=\"{string.Join(" ", classes)}\" id=\"filter-cat-{c.Id}\"><a href=\"{url}\" {(noFollow ? "rel=nofollow" : null)}>{HttpUtility.HtmlEncode(c.Title)}");
				html.AppendFormat("<span class=count>({0})</span>", nb);
				html.Append("</a></li>");
				i++;
			}
			html.Append("</ul>");
			// An empty list returns null rather than an empty ul.
			if (i == 0)
			{
				return null;
			}
			return html.ToString();
		}

		
		public string RenderFilterByBrand()
		{
			return RenderFilterByBrand("<nav class=menu-filter id=filter-brand><h3 class=filter-title>{1}</h3>{0}</nav>");
		}

		/// <summary>
		/// Counts come from the listing without the brand filter so unselected brands still show
		/// totals. Fewer than two brands renders nothing. Only the 5 most frequent brands, plus
		/// selected ones, stay visible. In the template {0} is the list and {1} the title.
		/// </summary>
		public string RenderFilterByBrand(string template)
		{
			if (template == null)
			{
				return null;
			}
			try
			{
				var brands = new Dictionary<int, int>();
				foreach (var product in GetProductListNoBrandFiltered())
				{
					if (product == null || product.IdCategoryBrand == 0)
					{
						continue;
					}
					if (Db.Categories.Get(product.IdCategoryBrand)?.Active != true)
					{
						continue;
					}
					brands.AddToDictionary(product.IdCategoryBrand, 1);
				}
				if (brands.Count <= 1)
				{
					return null;
				}

				var html = new StringBuilder();
				html.AppendFormat("<ul>");

				int i = 0;
				var mostOftenBrand = new HashSet<int>(brands.OrderByDescending(kv => kv.Value).Take(MaxFilterDisplay).Select(kv => kv.Key));
				// Get cannot return null here because inactive or missing brands were skipped
				// above.
				foreach (var kv in brands.OrderBy(b => Db.Categories.Get(b.Key).Title))
				{
					var cat = Db.Categories.Get(kv.Key);

					bool mustBeHidden = !mostOftenBrand.Contains(kv.Key) && (IdBrands == null || !IdBrands.Contains(kv.Key));
					bool isChecked = ContainsBrand(cat.Id);
					html.AppendFormat(@"<li class=""{0} {1}"">",
						mustBeHidden ? "hide" : null,
						isChecked ? "FilterSelected" : null);

					string url;
					bool noFollow;
					if (isChecked)
					{
						url = ToUrlWithoutBrand(kv.Key, out noFollow);
					}
					else
					{
						url = ToUrlWithBrand(kv.Key, out noFollow);
					}
					html.AppendFormat("<a href=\"{0}\" {1} >", url, noFollow ? "rel=nofollow" : null);
					if (isChecked)
					{
						html.Append("<i class='fa fa-check-square-o fa-fw'></i>");
					}
					else
					{
						html.Append("<i class='fa fa-square-o fa-fw'></i>");
					}
					html.Append(HttpUtility.HtmlEncode(cat.Title));

					html.Append($"<span class=count>({kv.Value})</span>");

					html.Append("</a></li>");
					i++;
				}

				if (brands.Count > MaxFilterDisplay)
				{
					html.AppendFormat("<span class=unhide onclick='UnHide(this);'>{0}</span>", Translation.GetText("FilterViewAll"));
				}

				html.AppendFormat("</ul>");
				return string.Format(template, html, Translation.GetText("FilterByBrand"), "brand");
			}
			catch (Exception e)
			{
				ExceptionLog.Log("Error in render filter by brand for " + AbsolutePath, e);
				return null;
			}
		}

		/// <summary>
		/// This must run before RenderFilterByPrice, which only renders once _filterPriceMax has
		/// been set here. Bounds snap outward to steps of 5: prices 12.40 to 87.10 give a 10 to 90
		/// slider. A range of one step or less, such as 10 to 15, shows no slider.
		/// </summary>
		public bool CheckFilterByPrice(Page page)
		{
			try
			{
				IEnumerable<Product> products = GetProductListNoPriceFiltered();
				if (!products.Any())
				{
					return false;
				}

				FindMinMaxPrice(products, out var prixMin, out var prixMax);

				// No positive price, or a minimum above 100000, disables the slider.
				if (prixMax <= 0 || prixMin > 100000)
				{
					return false;
				}

				decimal filterMin;
				decimal filterMax;
				if (PriceFilter.IsDefined)
				{
					filterMin = PriceFilter.Min;
					// An open-ended max is shown as the highest price in the listing.
					if (PriceFilter.Max == int.MaxValue)
					{
						filterMax = prixMax;
					}
					else
					{
						filterMax = PriceFilter.Max;
					}
				}
				else
				{
					filterMin = prixMin;
					filterMax = prixMax;
				}
				decimal mod = filterMin % 5;
				if (mod != 0)
				{
					filterMin -= mod;
				}
				mod = prixMin % 5;
				if (mod != 0)
				{
					prixMin -= mod;
				}
				mod = filterMax % 5;
				if (mod != 0)
				{
					filterMax += 5 - mod;
				}
				mod = prixMax % 5;
				if (mod != 0)
				{
					prixMax += 5 - mod;
				}

				if (prixMax == prixMin || prixMax - 5 == prixMin)
				{
					return false;
				}

				_filterPriceMin = (int)filterMin;
				_filterPriceMax = (int)filterMax;

				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeMinFiltered", _filterPriceMin);
				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeMaxFiltered", _filterPriceMax);
				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeStep", 5);
				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeMin", (int)prixMin);
				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeMax", (int)prixMax);
				UtilWeb.RegisterJavascriptVariable(page, "_priceRangeToUrlWithoutPrice", ToUrlWithoutPriceRange());
			}
			catch (Exception e)
			{
				ExceptionLog.Log(AbsolutePath, e);
				return false;
			}
			return true;
		}

		public string RenderFilterByPrice()
		{
			if (_filterPriceMax == 0)
			{
				return null;
			}
			try
			{
				var html = new StringBuilder();

				html.AppendFormat(@"<nav class=menu-filter id=filterPrice>");
				html.AppendFormat("<h3 class=filter-title>{0}</h3>", Translation.GetText("FilterByPrice"));
				html.Append("<div id='slider-price'></div>");

				html.Append( $"<div id='slider-price-min'>{_filterPriceMin}</div><div id='slider-price-max'>{_filterPriceMax}</div></nav>");

				return html.ToString();
			}
			catch (Exception e)
			{
				ExceptionLog.Log(AbsolutePath, e);
				return null;
			}
		}


		/// <summary>
		/// Combined products with a real price spread contribute both their base price and their
		/// max price, while the others contribute their order price. An empty input leaves min at
		/// decimal.MaxValue, which is why the caller checks Any first.
		/// </summary>
		private void FindMinMaxPrice(IEnumerable<Product> products, out decimal min, out decimal max)
		{
			min = decimal.MaxValue;
			max = decimal.MinValue;
			var order = SessionVariable.CurrentOrder;
			foreach (var product in products)
			{
				if (product.IsCombine && product.Price != product.PriceMax && product.PriceMax > 0)
				{
					min = Math.Min(min, product.Price);
					max = Math.Max(max, product.PriceMax);
				}
				else
				{
					var p = order.GetPriceOf(product);
					if (p < min)
					{
						min = p;
					}
					if (p > max)
					{
						max = p;
					}
				}
			}
		}

		public string RenderFilterByAttribute(Page page)
		{
			return RenderFilterByAttribute(page, "<nav class=menu-filter id=filter-attribut-{2}><h3 class=filter-title>{1}</h3>{0}</nav>");
		}

		public string RenderFilterByAttribute(
			Page page,
			string template,
			bool alwaysInDropDownMode = false,
			int nb = -1,
			int unusedOption = -1)
		{
			if (string.IsNullOrWhiteSpace(template))
			{
				return null;
			}
			// Attribute facets need a category or brand context and a non-empty listing.
			if (Count == 0 || (IdCategory == 0 && IdBrands == null))
			{
				return null;
			}
			var html = new StringBuilder();

			var attributsVisible = new List<Oblelor.Attribut>();
			var attributsNotVisible = new Dictionary<Oblelor.Attribut, int>();
			var productsNotByAttribut = Products;

			foreach (var av in Db.Attributs.Find().Where(av => av.VisibleOnline && av.FilterLeftMenu))
			{
				// Attributes assignable to the category, or already filtered on, are always
				// offered. For search and flag listings other attributes are offered only when
				// some product has at least two distinct values, ordered by how many products
				// carry them.
				if (AttributFilterContains(av.Id) || av.CanBeAssignedToCategory(Db.Categories.Get(IdCategory)))
				{
					attributsVisible.Add(av);
				}
				else if (IsSearchQueryDefined || IsNew || IsLiquidation || IsDiscount || IsFavorite || IdCategory == 0)
				{
					int countProduct = 0;
					var diff = new HashSet<ushort>();
					foreach (var p in productsNotByAttribut)
					{
						var values = p.GetAttribValues(av.Id);
						if (values != null && values.Count > 0)
						{
							countProduct++;
							diff.UnionWith(values);
						}
					}
					if (countProduct > 0 && diff.Count > 1)
					{
						attributsNotVisible.Add(av, countProduct);
					}
				}
			}

			if (attributsVisible.Count == 0 && attributsNotVisible.Count == 0)
			{
				return null;
			}

			attributsVisible.AddRange(attributsNotVisible.OrderByDescending(kv => kv.Value).Select(kv => kv.Key));

			int maxDisplay = 10;
			foreach (var attribut in attributsVisible)
			{
				var values = attribut.ValuesSorted;
				if (values.Count == 0)
				{
					continue;
				}
				Dictionary<ushort, int> numberOfPropertyPerAttributeValue;
				if (!GetCountPerAttributValue(attribut, values, out numberOfPropertyPerAttributeValue))
				{
					continue;
				}

				if (nb > 0)
				{
					nb--;
				}
				else if (nb == 0)
				{
					break;
				}

				// The pre-decrement stops at the 10th qualifying attribute, so at most 9 are
				// rendered. nb, when positive, caps the count further.
				if (--maxDisplay == 0)
				{
					break;
				}

				var r = new StringBuilder();

				// Many values switch the facet to a dropdown whose option values are target URLs.
				if (alwaysInDropDownMode || numberOfPropertyPerAttributeValue.Count >= Db.Settings.AttributValueVisibleMax)
				{
					// dropdown
					r.Append(string.Format("<select class='form-control' id=list-attribut-{0}>", attribut.Id));
					string url = null;
					if (AttributFilterContains(attribut.Id))
					{
						url = ToUrlWithoutAttribut(attribut.Id);
					}
					r.AppendFormat("<option value=\"{1}\">{0}</option>", alwaysInDropDownMode ? attribut.Name : string.Empty, url);
					foreach (var attributValue in values)
					{
						if (numberOfPropertyPerAttributeValue.GetValueOrDefault(attributValue.Id) != 0)
						{
							r.Append("<option ");
							if (AttributFilterContains(attribut.Id, attributValue.Id))
							{
								url = null;
								r.Append("selected ");
							}
							else
							{
								url = ToUrlWithAttribut(attribut.Id, attributValue.Id);
							}
							r.AppendFormat("value=\"{1}\">{0}</option>", attributValue.Title, url);
						}
					}
					r.Append("</select>");
				}
				else
				{
					// list
					r.Append(string.Format("<ul id=list-attribut-{0}>", attribut.Id));
					foreach (var attributValue in values)
					{
						var nbProductAvecAV = numberOfPropertyPerAttributeValue.GetValueOrDefault(attributValue.Id);
						if (nbProductAvecAV != 0)
						{
							string url;
							var estChecked = false;
							if (AttributFilterContains(attribut.Id, attributValue.Id))
							{
								url = ToUrlWithoutAttribut(attribut.Id, attributValue.Id);
								estChecked = true;
							}
							else
							{
								url = ToUrlWithAttribut(attribut.Id, attributValue.Id);
							}
							string liClass = estChecked ? " class=checked" : "";
							r.Append($"<li{liClass}>");
							r.AppendFormat("<a href=\"{0}\" rel=nofollow>", url);
							if (estChecked)
							{
								r.Append("<i class='fa fa-check-square-o fa-fw'></i>");
							}
							else
							{
								r.Append("<i class='fa fa-square-o fa-fw'></i>");
							}
							r.AppendFormat("<span class=t>" + attributValue.Title + "</span>");
							r.AppendFormat("<span class=count>({0})</span></a></li>", nbProductAvecAV);
						}
					}
					r.Append("</ul>");
				}
				html.AppendFormat(template, r, attribut.Name, attribut.Id);
			}
			return html.ToString();
		}

		/// <summary>
		/// Counts come from the listing without this attribute's own filter, so each value shows
		/// what selecting it would give under OR. For yes/no, key 1 is yes and key 2 is the rest.
		/// Returns false when every product or none has it. Otherwise at least two values must be
		/// present.
		/// </summary>
		public bool GetCountPerAttributValue(Oblelor.Attribut attribut, List<Oblelor.AttributValue> values, out Dictionary<ushort, int> numberOfPropertyPerAttributeValue)
		{
			var productsWithoutAnyFilter = GetProductListNoFilterOnAttribute(attribut.Id).ToArray();

			numberOfPropertyPerAttributeValue = new Dictionary<ushort, int>();
			if (attribut.IsYesOrNo)
			{
				int qty = productsWithoutAnyFilter.Count(p => p.IsAttributSetOrInherited(attribut, 1, false));
				if (qty == 0 || qty == productsWithoutAnyFilter.Length)
				{
					return false;
				}
				numberOfPropertyPerAttributeValue.Add(1, qty);
				numberOfPropertyPerAttributeValue.Add(2, productsWithoutAnyFilter.Length - qty);
			}
			else
			{
				foreach (var attributValue in values)
				{
					var nbProduct = productsWithoutAnyFilter.Count(p => p.IsAttributSetOrInherited(attribut, attributValue.Id, false));
					if (nbProduct != 0)
					{
						numberOfPropertyPerAttributeValue.Add(attributValue.Id, nbProduct);
					}
				}
				if (numberOfPropertyPerAttributeValue.Count < 2)
				{
					return false;
				}
			}
			return true;
		}

		public string RenderRemoveFilters()
		{
			var html = new StringBuilder();
			html.AppendFormat("<span class='filter-removed'>");
			string url;
			if (IsSearchQueryDefined)
			{
				url = ToUrlWithoutSearch();
				html.Append(WriteLinkWithX(url, HttpUtility.HtmlEncode(SearchQuery), "filter-search-remove"));
			}
			if (IsNew)
			{
				url = ToUrlWithoutNew();
				html.Append(WriteLinkWithX(url, Translation.GetText("CategoryNew")));
			}
			if (IsPromos)
			{
				url = ToUrlWithoutPromo();
				html.Append(WriteLinkWithX(url, Translation.GetText("PromotionDiscount")));
			}
			if (IsInStock)
			{
				url = ToUrlWithoutInStock();
				html.Append(WriteLinkWithX(url, Translation.GetText(ProductListing.InStockEn)));
			}
			if (IsFavorite)
			{
				url = ToUrlWithoutFavorite();
				html.Append(WriteLinkWithX(url, Translation.GetText("StarProduct")));
			}
			if (IsFilterAvailableInStore)
			{
				url = ToUrlWithoutAvailableInStore();
				html.Append(WriteLinkWithX(url, Translation.GetText("AvailableInStore")));
			}
			if (AttributFilters != null)
			{
				foreach (var idAttributValue in AttributFilters.ToArray())
				{
					var attrib = Db.Attributs.Cache(idAttributValue.IdAttribut);
					if (attrib != null)
					{
						url = ToUrlWithoutAttribut(idAttributValue.IdAttribut, idAttributValue.Value);
						string text = attrib.Name;
						if (!attrib.IsYesOrNo)
						{
							text += " " + attrib.GetValueStr(idAttributValue.Value);
						}
						html.Append(WriteLinkWithX(url, text));
					}
				}
			}
			if (IdBrands != null)
			{
				foreach (var idBrand in IdBrands.ToArray())
				{
					var brand = Db.Categories.Get(idBrand);
					if (brand != null)
					{
						url = ToUrlWithoutBrand(idBrand, out bool noFollow);
						html.Append(WriteLinkWithX(url, brand.Title));
					}
				}
			}
			if (PriceFilter.IsDefined)
			{
				html.Append(WriteLinkWithX(ToUrlWithoutPriceRange(), PriceFilter.ToString()));
			}
			html.Append("</span>");
			return html.ToString();
		}

		static string WriteLinkWithX(string url, string text, string cssClass = null)
		{
			return "<a href=\"" + url + "\" class=\"" + cssClass + "\">" + text + "<i class=\"fa fa-times\"></i></a>";
		}

		/// <summary>
		/// These three methods invert the flag. They are only called while the flag is set, so they
		/// clear it.
		/// </summary>
		public string ToUrlWithoutFavorite()
		{
			var clone = Clone();
			clone.IsFavorite = !IsFavorite;
			clone.Page = 0;
			return clone.ToUrl();
		}
		public string ToUrlWithoutInStock()
		{
			var clone = Clone();
			clone.IsInStock = !IsInStock;
			clone.Page = 0;
			return clone.ToUrl();
		}
		public string ToUrlWithoutAvailableInStore()
		{
			var clone = Clone();
			clone.IsFilterAvailableInStore = !IsFilterAvailableInStore;
			clone.Page = 0;
			// idStore=0 is appended to the query string.
			return clone.ToUrl()
			       + "?idStore=0";
		}

		/// <summary>
		/// The product cache, AbsolutePath and the parsed query string are not copied, and Db is
		/// shared. An empty brand set becomes null, and an undefined price range is left at its
		/// default.
		/// </summary>
		public ProductListing Clone()
		{
			var clone = new ProductListing(Db);
			if (IdBrands != null && IdBrands.Count > 0)
			{
				clone.IdBrands = new HashSet<int>(IdBrands);
			}
			clone.IdCategory = IdCategory;
			clone.IdPromotion = IdPromotion;
			clone.IsDiscount = IsDiscount;
			clone.IsFavorite = IsFavorite;
			clone.Lang = Lang;
			clone.IsLiquidation = IsLiquidation;
			clone.IsNew = IsNew;
			clone.IsPromos = IsPromos;
			clone.IsInStock = IsInStock;
			clone.SearchQuery = SearchQuery;
			if (PriceFilter.IsDefined)
			{
				clone.PriceFilter = new PriceRange(PriceFilter.Min, PriceFilter.Max);
			}
			clone.Page = Page;
			clone.Sorting = Sorting;
			clone.IsValid = IsValid;
			if (AttributFilters != null)
			{
				clone.AttributFilters = new HashSet<IdAttributValue>(AttributFilters);
			}
			clone.IsFilterAvailableInStore = IsFilterAvailableInStore;
			clone.FilterAvailableInStore = FilterAvailableInStore;
			return clone;
		}

		/// <summary>
		/// A one-character query is treated as no search everywhere.
		/// </summary>
		public bool IsSearchQueryDefined => SearchQuery != null && SearchQuery.Length >= 2;

		private static class ProductListSortingParsing
		{
			public const string ByPriceFr = "par-prix";
			public const string ByPriceEn = "by-price";
			public const string ByPriceDescFr = "par-prix-desc";
			public const string ByPriceDescEn = "by-price-desc";
			public const string ByDateFr = "par-nouveaute";
			public const string ByDateEn = "by-new";
			public const string ByManufacturerFr = "par-marque";
			public const string ByManufacturerEn = "by-brand";
			public const string ByNameFr = "par-nom";
			public const string ByNameEn = "by-name";
		}
	}
}
