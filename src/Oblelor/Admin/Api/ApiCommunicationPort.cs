using System.Web;
using Oblelor.Api;
using WebSite.Api;

namespace Oblelor.Admin.Api
{
 public class ApiCommunicationPort : ApiBaseText
 {
  public override string HandlerPath => "api/port";

  protected override void _ProcessRequest(HttpContext context)
  {
   // Writes the port as plain text, not JSON.
   context.Response.Write(Pos.Shared.Settings.Current.NotificationPort);
  }

  public ApiCommunicationPort() : base(true)
  {
  }
 }
}
