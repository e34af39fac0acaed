using System;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Oblelor.Api;

namespace WebSite
{
  /// <summary>
  /// The application's start: registers one route per handler (every IAjaxHandler is the IRouteHandler of its HandlerPath).
  /// </summary>
  public class Global : HttpApplication
  {
    protected void Application_Start(object sender, EventArgs e)
    {
      RegisterHandlers(RouteTable.Routes);
    }

    public static void RegisterHandlers(RouteCollection routes)
    {
      var handlerTypes = typeof(Global).Assembly.GetTypes()
        .Where(t => typeof(IAjaxHandler).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                    && t.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
        .OrderBy(t => t.FullName);
      foreach (var type in handlerTypes)
      {
        var handler = (IAjaxHandler)Activator.CreateInstance(type, true);
        routes.Add(type.FullName, new Route(handler.HandlerPath.Trim('/'), handler));
      }
    }
  }
}
