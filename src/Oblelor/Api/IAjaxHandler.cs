/*
 * Combines an HTTP handler and a route handler that also exposes a HandlerPath string.
 */
using System.Web;
using System.Web.Routing;

namespace Oblelor.Api
{
    public interface IAjaxHandler : IHttpHandler, IRouteHandler
    {
        string HandlerPath { get; }
    }
}
