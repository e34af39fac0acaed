using Newtonsoft.Json.Linq;
using System.Web.SessionState;

namespace Oblelor.Api
{
  /// <summary>
  /// Typed handler: the body, query string and form are merged into a TRequest, and Process's
  /// TResponse is returned to the JSON pipeline.
  /// </summary>
  public abstract class ApiObject<TRequest, TResponse> : ApiBaseJson, ICookie
  {
    protected ApiObject(string path) : base(false)
    {
      this.HandlerPath = path;
    }

    public override string HandlerPath { get; }

    public delegate void BeforeProcessDelegate(ApiContext context);
    public event BeforeProcessDelegate BeforeProcess;

    /// <summary>
    /// Builds a new CookieManagement around the current request's context on every access.
    /// </summary>
    private WebSite.CookieManagement CookieManagement => new WebSite.CookieManagement(_context);

    public void CookieSet(string cookieName, string cookieValue)
    {
      CookieManagement.CookieSet(cookieName, cookieValue);
    }

    public void CookieRemove(string cookieName)
    {
      CookieManagement.CookieRemove(cookieName);
    }

    public string CookieGet(string cookieName)
    {
      return CookieManagement.CookieGet(cookieName);
    }
    public override object _ProcessRequest(System.Web.HttpContext context)
    {
      // Subscribers run before the input is bound, so they see the raw request.
      BeforeProcess?.Invoke(new ApiContext (context));
      System.Web.HttpRequest httpRequest = context.Request;

      TRequest request = ApiHelper.HttpRequestToObject<TRequest>(httpRequest.InputStream, httpRequest.QueryString, httpRequest.Form);
      return Process(request);
    }

    public abstract TResponse Process(TRequest input);
  }

  public static class ApiHelper
  {
    public static T HttpRequestToObject<T>(System.IO.Stream requestStream, System.Collections.Specialized.NameValueCollection queryString, System.Collections.Specialized.NameValueCollection form)
    {
      JToken json;
      // An empty body becomes an empty object, so the query string and form alone can still fill
      // TRequest.
      if (requestStream.Length == 0)
      {
        json = new JObject();
      }
      else
      {
        json = requestStream.ToJToken();
      }

      // Merge order is the body first, then the query string with auto-split values, then the
      // form.
      json.AddNameValueWithAutoSplit(queryString);
      json.AddNameValue(form);

      try
      {
        // Only JsonSerializationException is rewrapped. Other exceptions pass through unchanged to
        // the base 500 handling.
        return json.ToObject<T>();
      }
      catch (Newtonsoft.Json.JsonSerializationException e)
      {
        throw new Oblelor.OblelorException("ErrorInvalidJson", e.Message);
      }
    }
  }

  /// <summary>
  /// The IRequiresSessionState marker gives the handler read/write session access.
  /// </summary>
  public abstract class ApiObjectWithSession<TRequest, TResponse> : ApiObject<TRequest, TResponse>, IRequiresSessionState
  {
    protected ApiObjectWithSession(string path) : base(path)
    {

    }
  }
}
