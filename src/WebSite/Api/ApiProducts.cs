using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor;
using Pos.Shared;
using WebSite.Models;
using Oblelor.Api;

namespace WebSite.Api
{
  /// <summary>
  /// Reusable handler that returns products priced for the anonymous order, with absolute photo and
  /// product URLs.
  /// </summary>
  public class ApiProducts : ApiBaseJson
  {
    public override string HandlerPath => "Api/Products";

    public override object _ProcessRequest(HttpContext context)
    {      
      InternetOrder currentOrder = InternetOrder.AnonymousInternetOrder;
      int nb = Util.StrToInt(context.Request.QueryString["Nb"], 10);
      IEnumerable<Product> products;
      string ids = context.Request.QueryString["ids"];
      if (!String.IsNullOrWhiteSpace(ids))
      {
        // Explicit ids bypass Nb and the category, promotion and stock filters; unknown ids are
        // dropped.
        products = ids.Split(',').Select(strId => Product.Cache(Util.StrToInt(strId, 0))).Where(p => p != null);
      }
      else
      {
        IEnumerable<Product> allProducts = Product.AllWebSite();
        int idCat = Util.StrToInt(context.Request.QueryString["cat"], 0);
        if (idCat != 0)
        {          
          allProducts = allProducts.Where(p => p.IdCategoriesComplete.Contains(idCat));
        }

        if (Util.StrToBool(context.Request.QueryString["InPromo"], false))
        {
          allProducts = allProducts.Where(p => currentOrder.GetPriceAndPromotionOf(p)?.Promotion != null);
        }

        // qfs is the minimum quick-shipping stock, 1 when absent.
        int qtf = Util.StrToInt(context.Request.QueryString["qfs"], 1);
        Product[] productsQF = allProducts.Where(p => p.InStockQuickShipping >= qtf).ToArray();

        // If at least Nb products meet the threshold, Nb of them are taken at random. Otherwise
        // the whole filtered list is used, quick-shipping ones first, shuffled within each group;
        // for example, Nb=10 with 4 qualifying takes 10 from the full list.
        if (productsQF.Length >= nb) products = productsQF.OrderBy(_ => Util.Rnd.NextDouble()).Take(nb);
        else products = allProducts.OrderByDescending(p => p.IsInStockQuickShipping).ThenBy(_ => Util.Rnd.NextDouble()).Take(Math.Min(allProducts.Count(), nb));
      }
      
      List<ProductApi> output = new List<ProductApi>();
      foreach (Product product in products)
      {
        // The language is fixed to "fr" here, unlike ToProductApi, which uses Culture.Lang.
        ProductApi productApi = new ProductApi(product, "fr", currentOrder , false);
        if (productApi.Photos != null)
        {
          for (int i = 0; i < productApi.Photos.Count; i++)
          {
            // Relative URLs are resolved against the request URL, so callers on other hosts
            // receive absolute links.
            productApi.Photos[i] = new Uri(context.Request.Url, productApi.Photos[i]).ToString();
          }
        }
        productApi.Url = new Uri(context.Request.Url, productApi.Url).ToString();

        output.Add(productApi);
      }
      
      return output;
    }

    public ApiProducts() : base(true)
    {

    }
  }
}
