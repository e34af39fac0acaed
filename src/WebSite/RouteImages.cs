using System.Web;
using System.Web.Routing;
using Oblelor;
using Pos.Shared;

namespace WebSite {
    /// <summary>
    /// Routes "/i/&lt;name&gt;.jpg" to the image handler; the picture id is the text after the last
    /// dash in the name, or the whole name when there is no dash.
    /// </summary>
    public class RouteImages : RouteBase
    {
        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            
            var segments = httpContext.Request.Url.Segments;
            
            if (segments.Length == 3 &&
                segments[0] == "/" &&
                segments[1] == "i/" &&
                segments[2].EndsWith(".jpg", System.StringComparison.CurrentCultureIgnoreCase)) {
                
                var routeData = new RouteData();
                routeData.Route = this;

                string filename = segments[2];

                routeData.Values.Add("filename", filename);
                
                // Removes the four characters of ".jpg".
                var nameOnly = filename.Substring(0, filename.Length - 4);
                var pos = nameOnly.LastIndexOf('-');
                var pictureId = (pos == -1 ? nameOnly : nameOnly.Substring(pos + 1)).StrToInt();
                routeData.Values.Add("imageid", pictureId);

                var qsize = HttpUtility.ParseQueryString(httpContext.Request.Url.Query)["size"].StrToInt();
                // A missing, zero or over-large size is served at 1000, e.g. size=5000 gives 1000.
                if (qsize == 0 || qsize > 1000)
                    qsize = 1000;

                routeData.Values.Add("size", qsize);

                if (Settings.Current.ImagesExternal) {
                    // With external images the request is redirected and no route is returned.
                    httpContext.Response.Redirect(PhotoExt.GetPictureUrl(Settings.Current, pictureId, qsize));
                    return null;
                }

                routeData.RouteHandler = new ProductImageHandler();
                return routeData;
            }

            return null;

        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            // This route only matches incoming URLs; it never builds outgoing ones.
            return null;
        }
    }
}
