using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
 /// <summary>
 /// Lists every brand category as id and title; the input type carries nothing.
 /// </summary>
 public class AdminApiBrand : ApiObject<Nothing, IEnumerable<AdminApiBrand.BrandResponse>>
 {
  public class BrandResponse
  {
   public int Id;
   public string Title;

   public BrandResponse(Category cat)
   {
    this.Id = cat.Id;
    Title = cat.Title;
   }
  }

  public AdminApiBrand() : base("/admin/api/brands")
  {
  }

  public override IEnumerable<BrandResponse> Process(Nothing input)
  {
   // No Active filter here, so inactive brands are included.
   return Db.Categories.FindByType(CategoryType.Brand).Select(c => new BrandResponse(c));
  }
 }
}
