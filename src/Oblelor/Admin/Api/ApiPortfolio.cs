using System.Linq;
using System.Web;
using Oblelor.Api;
using WebSite.Pages;

namespace Oblelor.Admin.Api
{
 public class ApiPortfolio : ApiBaseJson
 {
  public const string Url = "api/portfolio/default";

  public override string HandlerPath => Url;

  public override object _ProcessRequest(HttpContext context)
  {
   // Returns the first portfolio, or null when there is none.
   return Portfolio.Find().FirstOrDefault();
  }

  public ApiPortfolio() : base(true)
  {
  }
 }
}
