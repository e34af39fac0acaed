using Oblelor.Api;
using System.Web;

namespace WebSite.Api
{
  public class ApiRequestTestMessage : ApiBaseJson
  {
    public override string HandlerPath => "api/request-test-message";

    /// <summary>
    /// Broadcasts the Test flag through the communication server and always answers true.
    /// </summary>
    public override object _ProcessRequest(HttpContext context)
    {
      CommunicationServer.Current.BroadcastFlag(Pos.Shared.ObjectType.Test);

      return true;
    }

    public ApiRequestTestMessage() : base(true)
    {

    }
  }
}
