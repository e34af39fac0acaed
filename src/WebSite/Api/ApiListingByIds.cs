using Oblelor;
using Oblelor.Api;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using WebSite.Models;

namespace WebSite.Api
{
  public class ApiListingByIds : ApiEcommerce<ApiListingByIds.Request, List<ProductApi>>
  {
    public class Request
    {
      public string Ids;
    }
    public ApiListingByIds() : base("api/listing/by-ids")
    {

    }

    protected override List<ProductApi> Execute(Request input, IEcommerceSession session)
    {
      if (string.IsNullOrWhiteSpace(input.Ids))
      {
        throw new OblelorException("Il faut spécifier la valeur 'ids' en query string");
      }

      // Ids is comma-separated, and a non-numeric entry becomes 0. For example, "3,x,7" looks up
      // 3, 0 and 7, and any lookup that returns null is skipped by ToProductApi.
      return input.Ids.Split(",".ToCharArray()).Select(str => str.StrToInt(0)).Select(Product.Cache).ToProductApi();
    }
  }
}
