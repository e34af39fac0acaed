<%@ Page Language="C#" %>
<script runat="server">
  // A CMS page (WebSite.GenericPage), reached through the route GenericPage.RegisterRoute maps for its path, which
  // gives the page's "id" and "lang". A page deleted since is not found.
  protected WebSite.GenericPage CmsPage;
  protected string Lang;

  void Page_PreInit(object sender, EventArgs e)
  {
    var values = Page.RouteData == null ? new System.Web.Routing.RouteValueDictionary() : Page.RouteData.Values;
    Lang = Convert.ToString(values["lang"]);
    if (!Pos.Shared.Translation.IsLangSupport(Lang))
      Lang = LangOf(Request.Path) ?? "fr";
    Oblelor.Culture.Lang = Lang;

    var id = Pos.Shared.Util.StrToInt(Convert.ToString(values["id"]), 0);
    CmsPage = id == 0 ? null : WebSite.GenericPage.Select(id);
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
    if (CmsPage == null)
    {
      Response.StatusCode = 404;
      Response.TrySkipIisCustomErrors = true;
    }
  }

  protected static string Text(Pos.Shared.Bilingual text)
  {
    return text == null ? null : text.Text;
  }
</script>
<!DOCTYPE html>
<html lang="<%= Lang %>">
<head>
  <meta charset="utf-8" />
  <title><%= CmsPage == null ? (Lang == "en" ? "Page not found" : "Page introuvable") : HttpUtility.HtmlEncode(Text(CmsPage.Title)) %></title>
<% if (CmsPage != null && !string.IsNullOrWhiteSpace(Text(CmsPage.MetaDescription))) { %>
  <meta name="description" content="<%= HttpUtility.HtmlAttributeEncode(Text(CmsPage.MetaDescription)) %>" />
<% } %>
<% if (CmsPage != null && !string.IsNullOrWhiteSpace(Text(CmsPage.MetaKeywords))) { %>
  <meta name="keywords" content="<%= HttpUtility.HtmlAttributeEncode(Text(CmsPage.MetaKeywords)) %>" />
<% } %>
</head>
<body>
<% if (CmsPage == null) { %>
  <h1><%= Lang == "en" ? "Page not found" : "Page introuvable" %></h1>
<% } else { %>
  <h1 class="page-title"><%= HttpUtility.HtmlEncode(Text(CmsPage.Title)) %></h1>
  <div class="page-content"><%= Text(CmsPage.Content) %></div>
<% } %>
</body>
</html>
