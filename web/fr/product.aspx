<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Collections.Generic" %>
<script runat="server">
  // The product of the route (RoutingOblelor): RouteData "Id" for /fr/Produit-<id>-... and the friendly URLs, else the
  // "id" of the query string (Product.aspx?id=, the short address);
  // "ProductKey" for a product group (/fr/T-<key>); the group shows each of its products.
  protected Pos.Shared.Product Product;
  protected IList<Pos.Shared.Product> Products = new List<Pos.Shared.Product>();
  protected string Lang;

  void Page_PreInit(object sender, EventArgs e)
  {
    // The language of the address (/en/Product-..., /fr/Produit-...), else the one of this page's folder.
    Lang = LangOf(Request.RawUrl) ?? LangOf(Request.Path) ?? "fr";
    Oblelor.Culture.Lang = Lang;
  }

  static string LangOf(string path)
  {
    var parts = (path ?? string.Empty).Split(new[] { '/', '?' });
    if (parts.Length > 1 && Pos.Shared.Translation.IsLangSupport(parts[1]))
      return parts[1].ToLowerInvariant();
    return null;
  }

  void Page_Load(object sender, EventArgs e)
  {
    var values = Page.RouteData == null ? new System.Web.Routing.RouteValueDictionary() : Page.RouteData.Values;
    var key = values["ProductKey"] as string;
    if (key != null)
    {
      var group = Pos.Shared.DatabaseInterface.GetGroupOfFromUri(key);
      if (group != null)
        Products = group;
    }
    else
    {
      var id = Pos.Shared.Util.StrToInt(Convert.ToString(values["Id"] ?? Request.QueryString["id"]), 0);
      var product = Pos.Shared.Product.Cache(id);
      if (product != null && !product.IsDeleted)
        Products = new List<Pos.Shared.Product> { product };
    }
    Product = Products.FirstOrDefault();
    if (Product == null)
    {
      Response.StatusCode = 404;
      Response.TrySkipIisCustomErrors = true;
    }
  }

  protected static string H(string text)
  {
    return HttpUtility.HtmlEncode(text);
  }
</script>
<!DOCTYPE html>
<html lang="<%= Lang %>">
<head>
  <meta charset="utf-8" />
  <title><%= Product == null ? (Lang == "en" ? "Product not found" : "Produit introuvable") : H(Product.Title) %></title>
</head>
<body>
<% if (Product == null) { %>
  <h1><%= Lang == "en" ? "Product not found" : "Produit introuvable" %></h1>
<% } else { %>
<% foreach (var p in Products) { %>
  <div class="product" id="product-<%= p.Id %>">
    <h1 class="product-title"><%= H(p.Title) %></h1>
    <div class="product-picture"><img src="<%= H(p.PictureUrl) %>" alt="<%= H(p.Title) %>" /></div>
    <div class="product-price"><%= string.Format("{0:c}", p.Price) %></div>
    <div class="product-description"><%= p.Description %></div>
  </div>
<% } %>
<% } %>
</body>
</html>
