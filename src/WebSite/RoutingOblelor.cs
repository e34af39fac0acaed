using System.Web;
using System.Collections.Generic;
using Oblelor;
using System.Linq;
using System.Web.UI;
using System.Web.Routing;
using System;

namespace WebSite
{
    /// <summary>
    /// Route that maps friendly product addresses, product groups, listings and the weekly flyer to
    /// pages.
    /// </summary>
    public class RoutingOblelor : RouteBase
    {
        readonly Dictionary<string, IdProductCulture> _productUrl = new Dictionary<string, IdProductCulture>();
        /// <summary>
        /// Loads every product's French and English friendly URL once at construction; a later
        /// product with the same URL overwrites the earlier entry. Products added afterwards are
        /// not routed until a new instance is made.
        /// </summary>
        public RoutingOblelor()
        {
            foreach (Pos.Shared.Product p in Pos.Shared.Product.FindAll(false))
            {
                if (p.SeoUrl.Fr != null)
                    _productUrl[p.SeoUrl.Fr] = new IdProductCulture(p.Id, "fr");
                if (p.SeoUrl.En != null)
                    _productUrl[p.SeoUrl.En] = new IdProductCulture(p.Id, "en");
            }
        }
        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            string uri = httpContext.Request.Url.PathAndQuery;
            string[] seg = httpContext.Request.Url.Segments;

            // Paths with fewer than three segments, such as "/" or "/name", can only be product
            // friendly URLs.
            if (seg.Length < 3)
                return CheckForProductWithSpecificUrl(seg);

            string[] s;
            if (uri.Length > 4)
            {
                // Skips the first four characters of the path and splits the rest on dashes.
                s = httpContext.Request.Url.AbsolutePath.Substring(4).Split('-');
                // A "T" first part marks a product group, unless the last part is "q".
                if (s.Length > 1 && s[0] == "T" && s[s.Length - 1] != "q")
                {
                    string uriGroup = string.Join("-", s.Skip(1));
                    IList<Pos.Shared.Product> groupOf = Pos.Shared.DatabaseInterface.GetGroupOfFromUri(uriGroup);
                    if (groupOf?.Any() == true)
                    {
                        RouteData rg = new RouteData { Values = { { "ProductKey", uriGroup } } };
                        string pageGroup = "/" + Pos.Shared.Translation.Lang + "/product.aspx";
                        rg.Values.Add("Page", pageGroup);
                        rg.Values.Add("Raw", httpContext.Request.Url.AbsolutePath);
                        rg.Route = this;
                        rg.RouteHandler = new RoutingToPageHandler(pageGroup);
                        return rg;
                    }
                }

                bool isCategory = false;
                if (s.Length > 1)
                {
                    // car /t/ dans segment veux seulement dire que c'est une test category
                    string last = s.Last();
                    // A last part such as "c12" marks a category; numbers of 1 or less do not
                    // count.
                    if (last.StartsWith("c") && Pos.Shared.Util.StrToInt(last.Substring(1), 0) > 1)
                        isCategory = true;
                }

                if (!isCategory && s.Length > 2)
                {
                    if (s[0].Equals("Produit", StringComparison.CurrentCultureIgnoreCase) || s[0].Equals("Product", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (Pos.Shared.Util.StrToInt(s[1], 0) != 0) //pas de int après, c'est pas un produit
                        {
                            RouteData data = new RouteData { Values = { { "Id", s[1] }, { "Desc", string.Join(" ", s.Skip(2)) } } };
                            string page = "/" + Pos.Shared.Translation.Lang + "/product.aspx";
                            data.Values.Add("Page", page);
                            data.Values.Add("Raw", httpContext.Request.Url.AbsolutePath);
                            data.Route = this;
                            data.RouteHandler = new RoutingToPageHandler(page);
                            return data;
                        }
                    }
                }

            }

            // Anything not matched so far is tried as a product listing; the parsed listing is
            // handed to the page through HttpContext.Items.
            Pos.Shared.ProductListing listing = new Pos.Shared.ProductListing(httpContext.Request.Url.PathAndQuery, GlobalDb.DefaultNotNull);
            if (listing.IsValid)
            {
                httpContext.Items["ProductListing"] = listing;
                RouteData route = new RouteData();
                string page = "/" + Pos.Shared.Translation.Lang + "/Listing.aspx";
                route.Route = this;
                route.Values.Add("Raw", httpContext.Request.Url.AbsolutePath);
                route.RouteHandler = new RoutingToPageHandler(page);
                return route;
            }

            // Needs at least three segments, guaranteed by the earlier length check.
            string first = seg[2];
            // a controller
            if (first == "circulaire-de-la-semaine" || first == "flyer-of-the-week")
            {
                // Redirects to the first flyer promotion valid today that applies to everyone;
                // with none, the request is left unrouted.
                Pos.Shared.Promotion allPromo = Pos.Shared.Promotion.FindAll().FirstOrDefault(promo => promo.ApplyToEveryone && promo.Template == Pos.Shared.Promotion.TemplateType.Flyer && promo.IsValidForDate() == true);
                if (allPromo != null)
                {
                    httpContext.Response.Redirect(allPromo.Url);
                    return null;
                }
            }

            return null;
        }

        private RouteData CheckForProductWithSpecificUrl(string[] segments)
        {
            if (segments.Length == 2)
            {
                string uri = segments[1];
                if (uri.Length > 1)
                {
                    return CheckForProductWithSpecificUrl(uri);
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the request culture from the URL's language, so the French URL serves the French
        /// page.
        /// </summary>
        private RouteData CheckForProductWithSpecificUrl(string path)
        {
            if (_productUrl.TryGetValue(path, out IdProductCulture pc))
            {
                RouteData route = new RouteData { Values = { { "Id", pc.IdProduct } } };
                string page = "/" + pc.Culture + "/product.aspx";
                route.Values.Add("Page", page);
                route.Values.Add("Raw", "/" + path);
                route.Route = this;
                route.RouteHandler = new RoutingToPageHandler(page);
                Culture.Lang = pc.Culture;
                return route;
            }

            return null;
        }
        /// <summary>
        /// Outgoing URL generation is not supported by this route.
        /// </summary>
        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;
        }

        private struct IdProductCulture
        {
            public int IdProduct;
            public string Culture;
            public IdProductCulture(int idProduct, string culture)
            {
                IdProduct = idProduct;
                Culture = culture;
            }
        }
    }

    public class RoutingToPageHandler : IRouteHandler
    {
        public RoutingToPageHandler(string page)
        {
            Page = page;
        }

        public string Page { private get; set; }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            // Rewrites the path before compiling the page so the page sees its own path rather
            // than the friendly URL.
            requestContext.HttpContext.RewritePath(Page);
            return PageParser.GetCompiledPageInstance(Page, null, HttpContext.Current);
        }
    }

    public static class ScriptManagerExtentions
    {
        public static void SetBodyClass(this ClientScriptManager scriptManager, params string[] names)
        {
            // The first name is part of the script key, so two calls with the same first name
            // register only once.
            scriptManager.RegisterStartupScript(scriptManager.GetType(), "pageclass" + names[0], "$('#b').addClass('" + String.Join(" ", names) + "');", true);
        }
    }
}
