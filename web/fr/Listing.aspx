<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Collections.Generic" %>
<script runat="server">
  // The listing parsed by RoutingOblelor from the address (category, brand, search, ...), handed over in
  // HttpContext.Items["ProductListing"]; shows one page of its products (Settings.NbProductsPerPage).
  protected Pos.Shared.ProductListing Listing;
  protected List<Pos.Shared.Product> Products = new List<Pos.Shared.Product>();
  protected string Lang;
  protected string Heading;
  protected int PageCount;

  void Page_PreInit(object sender, EventArgs e)
  {
    Listing = Context.Items["ProductListing"] as Pos.Shared.ProductListing;
    // The language of the listing's address, else the one of this page's folder.
    Lang = Listing != null && Pos.Shared.Translation.IsLangSupport(Listing.Lang) ? Listing.Lang.ToLowerInvariant() : LangOf(Request.Path) ?? "fr";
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
    if (Listing == null)
    {
      Response.StatusCode = 404;
      Response.TrySkipIisCustomErrors = true;
      return;
    }

    var category = Listing.IdCategory > 1 ? Listing.Db.Categories.Get(Listing.IdCategory) : null;
    if (category != null)
      Heading = category.GetTitle(Lang);
    else if (Listing.IsSearchQueryDefined)
      Heading = Listing.SearchQuery;
    else if (Listing.IdBrands != null && Listing.IdBrands.Count > 0)
      Heading = string.Join(", ", Listing.IdBrands.Select(id => Listing.Db.Categories.Get(id)).Where(c => c != null).Select(c => c.GetTitle(Lang)));

    var all = Listing.GetProductSorted();
    var perPage = Pos.Shared.Settings.Current.NbProductsPerPage > 0 ? Pos.Shared.Settings.Current.NbProductsPerPage : 24;
    PageCount = (all.Count + perPage - 1) / perPage;
    Products = all.Skip(Listing.Page * perPage).Take(perPage).ToList();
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
  <title><%= H(Heading ?? (Lang == "en" ? "Products" : "Produits")) %></title>
</head>
<body>
<% if (Listing == null) { %>
  <h1><%= Lang == "en" ? "Page not found" : "Page introuvable" %></h1>
<% } else { %>
  <h1><%= H(Heading ?? (Lang == "en" ? "Products" : "Produits")) %></h1>
<% if (Products.Count == 0) { %>
  <p class="listing-empty"><%= Lang == "en" ? "No product found." : "Aucun produit trouvé." %></p>
<% } %>
  <ul class="listing">
<% foreach (var p in Products) { %>
    <li class="listing-product" id="product-<%= p.Id %>">
      <a href="<%= H(p.GetUrl(Lang)) %>"><img src="<%= H(p.PictureUrlThumbnail) %>" alt="" /> <span class="product-title"><%= H(p.Title) %></span></a>
      <span class="product-price"><%= string.Format("{0:c}", Listing.GetPriceOf(p)) %></span>
    </li>
<% } %>
  </ul>
<% if (PageCount > 1) { %>
  <div class="listing-pages">
<% if (Listing.Page > 0) { %><a rel="prev" href="<%= H(Listing.ToUrlAtPage(Listing.Page - 1)) %>">&laquo;</a><% } %>
    <span><%= Listing.Page + 1 %> / <%= PageCount %></span>
<% if (Listing.Page + 1 < PageCount) { %><a rel="next" href="<%= H(Listing.ToUrlAtPage(Listing.Page + 1)) %>">&raquo;</a><% } %>
  </div>
<% } %>
<% } %>
</body>
</html>
