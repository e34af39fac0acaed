using System.Linq;
using System.Text;
using System.Web;

namespace Pos.Shared
{
	public partial class ProductListing
	{
		/// <summary>
		/// The address of the listing, read back by ParsePath: "/{lang}/{name}-c{id}/{brand}-b{id}/{query}-q/..." then the
		/// sorting when it is not the default and the page ("page2") when it is not the first.
		/// </summary>
		public string ToUrl()
		{
			// An empty Lang falls back to French, and that value is also what the trailing-slash
			// check below measures.
			var lang = string.IsNullOrEmpty(Lang) ? Translation.Fr : Lang;
			bool fr = IsFrench;
			var sb = new StringBuilder("/").Append(lang);

			// Category 1 is written without a name and without a lookup, as "/-c1".
			if (IdCategory == 1)
			{
				sb.Append("/-c1");
			}
			else if (IdCategory > 1)
			{
				var category = Db.Categories.Get(IdCategory);
				// A missing category or an empty cleaned title falls back to "categorie" or
				// "category". The same applies to brands and attributes.
				sb.Append('/').Append(NameForUrl(category == null ? null : GetCategoryTitle(category), fr ? "categorie" : "category"))
					.Append('-').Append(CategoryUrlPrefix).Append(IdCategory);
			}

			if (IdBrands != null)
			{
				// Brands are sorted by id, so the same set always gives the same URL. For example,
				// brands {7, 3} give ".../x-b3/y-b7".
				foreach (var idBrand in IdBrands.OrderBy(id => id))
				{
					var brand = Db.Categories.Get(idBrand);
					sb.Append('/').Append(NameForUrl(brand == null ? null : GetCategoryTitle(brand), fr ? "marque" : "brand")).Append("-b").Append(idBrand);
				}
			}

			if (IdPromotion == -1)
			{
				sb.Append("/promotion-s-1");
			}
			else if (IdPromotion != 0)
			{
				sb.Append("/promotion-s").Append(IdPromotion);
			}

			if (IsNew) sb.Append('/').Append(fr ? NewProductFr : NewProductEn);
			if (IsDiscount) sb.Append('/').Append(fr ? DiscountFr : DiscountEn);
			if (IsInStock) sb.Append('/').Append(fr ? InStockFr : InStockEn);
			if (IsLiquidation) sb.Append('/').Append(Liquidation);
			if (IsPromos) sb.Append('/').Append(Promos);
			if (IsFavorite) sb.Append("/w");

			if (PriceFilter.IsDefined)
			{
				// Written as "{Min}-r{Max}". For example, 10 to 50 gives "/10-r50".
				sb.Append('/').Append(PriceFilter.Min).Append("-r").Append(PriceFilter.Max);
			}

			if (AttributFilters != null)
			{
				// Sorted by attribute, then by value, so the same filters give one URL. For
				// example, attribute 12 with value 3 gives "-a12v3".
				foreach (var filter in AttributFilters.OrderBy(a => a.IdAttribut).ThenBy(a => a.Value))
				{
					var attribut = Db.Attributs.Cache(filter.IdAttribut);
					sb.Append('/').Append(NameForUrl(attribut?.GetValueStr(filter.Value, lang), "attribut"))
						.Append("-a").Append(filter.IdAttribut).Append('v').Append(filter.Value);
				}
			}

			if (IsFilterAvailableInStore)
			{
				// A value of 0 or less is written as 1, as "-d1".
				sb.Append('/').Append(fr ? "magasin" : "store").Append("-d").Append(FilterAvailableInStore > 0 ? FilterAvailableInStore : 1);
			}

			if (IsSearchQueryDefined)
			{
				// "&" becomes "|" before encoding. When a search query is present, the sorting is
				// not written.
				sb.Append('/').Append(HttpUtility.UrlEncode(SearchQuery.Replace("&", "|"))).Append("-q");
			}
			else if (Sorting != ProductListSorting.Default && (int)Sorting != Db.Settings.ListingSortingDefault)
			{
				// Sorting is written only when it is neither Default nor the company's default, so
				// the default order stays out of the URL.
				var sorting = SortingForUrl(Sorting, fr);
				if (sorting != null) sb.Append('/').Append(sorting);
			}

			if (Page > 0)
			{
				// Page is zero-based and the URL is one-based: Page 1 gives "/page2".
				sb.Append("/page").Append(Page + 1);
			}

			// When nothing followed "/{lang}", a trailing slash is added. For example, "/fr"
			// becomes "/fr/".
			if (sb.Length == lang.Length + 1) sb.Append('/');
			return sb.ToString();
		}

		private static string NameForUrl(string name, string defaultName)
		{
			var clean = AddStringTruncateWithSafeCharacter(name);
			return string.IsNullOrEmpty(clean) ? defaultName : clean;
		}

		private static string SortingForUrl(ProductListSorting sorting, bool fr)
		{
			switch (sorting)
			{
				case ProductListSorting.ByPriceAscending: return fr ? ProductListSortingParsing.ByPriceFr : ProductListSortingParsing.ByPriceEn;
				case ProductListSorting.ByPriceDescending: return fr ? ProductListSortingParsing.ByPriceDescFr : ProductListSortingParsing.ByPriceDescEn;
				case ProductListSorting.ByDate: return fr ? ProductListSortingParsing.ByDateFr : ProductListSortingParsing.ByDateEn;
				case ProductListSorting.ByBrand: return fr ? ProductListSortingParsing.ByManufacturerFr : ProductListSortingParsing.ByManufacturerEn;
				case ProductListSorting.ByName: return fr ? ProductListSortingParsing.ByNameFr : ProductListSortingParsing.ByNameEn;
				// Any other sorting returns null and is left out of the URL.
				default: return null;
			}
		}
	}
}
