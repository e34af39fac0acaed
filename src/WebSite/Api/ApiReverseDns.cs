using Oblelor.Api;
using System.Net;
using System.Web;

namespace WebSite.Api
{
  public class ApiReverseDns : ApiBaseJson
  {
    public override string HandlerPath => "/api/reverse-dns";

    public class ReverseDnsInfo
    {
      public string Ip;
      public string ReserverDns;
    }

    public override object _ProcessRequest(HttpContext context)
    {
      // Without an ip query value, the caller's own address is looked up.
      var info = new ReverseDnsInfo()
      {
        Ip = context.Request.QueryString["ip"] ?? context.Request.UserHostAddress
      };

      // An unparsable ip or a failed lookup throws, which ApiBase turns into a 500 JSON failure.
      IPHostEntry hostInfo = Dns.GetHostEntry(IPAddress.Parse(info.Ip));

      info.ReserverDns = hostInfo.HostName;

      return info;
    }

    public ApiReverseDns() : base(true)
    {

    }
  }
}
