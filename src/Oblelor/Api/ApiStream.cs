using System.Text;
using System.Web;

namespace Oblelor.Api
{
  /// <summary>
  /// For handlers that write their own body to the response. Input binding is the same as in
  /// ApiObject.
  /// </summary>
  public abstract class ApiStream<TRequest> : ApiBase
  {
    protected ApiStream(string path) : base(false)
    {
      this.HandlerPath = path;
    }

    public override string HandlerPath { get; }

    /// <summary>
    /// The charset is UTF-8 whatever content type is given.
    /// </summary>
    protected void SetContentType(string contentType)
    {
      _context.Response.ContentType = contentType;
      _context.Response.ContentEncoding = Encoding.UTF8;
    }

    protected override void _PreProcessRequest(HttpContext context)
    {
      System.Web.HttpRequest httpRequest = context.Request;
      TRequest request = ApiHelper.HttpRequestToObject<TRequest>(httpRequest.InputStream, httpRequest.QueryString, httpRequest.Form);
      
      Process(request);
    }

    public abstract void Process(TRequest input);


    /// <summary>
    /// Only valid during a request; before _context is set, this throws.
    /// </summary>
    protected void AddResponseHeader(string name, string value)
    {
      if (_context == null)
      {
        throw new OblelorException("Cannot set response header, the context is not set");
      }
      _context.Response.Headers.Add(name, value);
    }
  }

}
