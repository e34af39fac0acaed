using System;
using System.Data.SqlClient;
using System.Web;
using Oblelor;
using System.Web.Security;

namespace WebSite {
  /// <summary>
  /// Classe destinée à manager les cookies, plus ou moin comme le sendBird Token
  /// </summary>
  public class CookieManagement : ICookie {
    readonly HttpResponse _response = null;
    readonly HttpRequest _request = null;
    public CookieManagement(HttpContext context) {
      _response = context.Response;
      _request = context.Request;
    }
    public void CookieSet(string cookieName, string cookieValue) {
      // The cookie lives one year and is visible to the whole site.
      var sb = new HttpCookie(cookieName, cookieValue) { 
        Path = "/", 
        Expires = DateTime.Now.AddYears(1),
      };
      _response?.SetCookie(sb);
    }

    /// <summary>
    /// Removal works by sending an already expired cookie with the same path.
    /// </summary>
    public void CookieRemove(string cookieName) {
      var sb = new HttpCookie(cookieName) {
        Path = "/", 
        Expires = DateTime.Now.AddDays(-1),
      };
      _response?.SetCookie(sb);
    }

    public string CookieGet(string cookieName) {
      // Returns null when the cookie or request is absent.
      return _request?.Cookies[cookieName]?.Value;
    }
  }
}
