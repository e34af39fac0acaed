using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
 public class ApiBrandsImage : ApiBaseJson
 {
  public class BrandImage
  {
   public int Id;
   public string Title;
   public string Url;
   public string Image;
  }

  public override string HandlerPath => "Api/BrandImage";

  public override object _ProcessRequest(HttpContext context)
  {
   // Publicly cached for one minute, so one random pick may be served to several clients.
   context.Response.Cache.SetCacheability(HttpCacheability.Public);
   context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(1));

   // Without "nb" the limit is int.MaxValue, so every brand with an image is returned.
   var nb = Util.StrToInt(context.Request.QueryString["nb"], int.MaxValue);
   var list = new List<BrandImage>();

   foreach (var brand in Db.Categories.FindByType(CategoryType.Brand).Where(c => c.Active && c.ImageId != 0))
   {
    list.Add(new BrandImage()
    {
     Id = brand.Id,
     Title = brand.Title,
     Url = brand.GetUrl(null),
     Image = Product.GetUrlPicture(brand.ImageId, brand.Title, 0)
    });
   }

   // Shuffled only when there are more brands than nb; otherwise the FindByType order is kept.
   if (list.Count > nb)
   {
    var rnd = new Random();
    list = list.OrderBy((l) => rnd.NextDouble()).Take(nb).ToList();
   }

   return list;
  }

  public ApiBrandsImage() : base(true)
  {
  }
 }
}
