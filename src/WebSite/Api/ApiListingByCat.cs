using Oblelor;
using Oblelor.Api;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WebSite.Models;

namespace WebSite.Api
{
  public class ApiListingByCat : ApiEcommerce<ApiListingByCat.Request, List<ProductApi>>
  {
    public class Request
    {
      public int IdCat;
      /// <summary>
      /// 10 products when Nb is not given.
      /// </summary>
      public int Nb = 10;
    }

    public ApiListingByCat() : base("api/listing/by-category")
    {
      
    }

    protected override List<ProductApi> Execute(Request request, IEcommerceSession session)
    {
      // 0 is IdCat's unset value, so a missing idCat is rejected.
      if (request.IdCat == 0)
      {
        throw new OblelorException("Il faut spécifier la valeur 'idCat' en query string");
      }

      var listing = new Pos.Shared.ProductListing(Db);
      listing.IdCategory = request.IdCat;
      listing.Sorting = Pos.Shared.ProductListSorting.ByDate;

      // Sorted by date and then cut to Nb; ToProductApi drops null products.
      return listing.GetProductSorted().Take(request.Nb).ToProductApi();
    }
  }
}
