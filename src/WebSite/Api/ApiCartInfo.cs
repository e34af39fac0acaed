using Oblelor.Api;
using System.Web;
using System.Web.SessionState;
using Oblelor;
using WebSite.Models;

namespace WebSite.Api
{
  /// <summary>
  /// Takes no input and returns the session's cart status.
  /// </summary>
  public class ApiCartInfo : ApiEcommerce<Nothing, Status>
  {
    public ApiCartInfo() : base("api/cart-info")
    {

    }

    protected override Status Execute(Nothing input, IEcommerceSession session)
    {
      return session.GetStatus();
    }
  }

}
