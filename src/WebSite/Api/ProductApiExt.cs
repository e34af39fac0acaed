using System.Collections.Generic;
using System.Web;
using Oblelor;
using WebSite.Models;

namespace WebSite.Api
{
  public static class ProductApiExt
  {
    /// <summary>
    /// Null products are skipped. Language and pricing come from the current culture and the
    /// session's order.
    /// </summary>
    public static List<ProductApi> ToProductApi(this IEnumerable<Pos.Shared.Product> products)
    {
      List<ProductApi> output = new List<ProductApi>();
      foreach (Pos.Shared.Product product in products)
      {
        if (product != null)
        {
          output.Add(new ProductApi(product, Culture.Lang, SessionVariable.CurrentOrder));
        }
      }

      return output;
    }
  }
}
