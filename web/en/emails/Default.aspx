<%@ Page Language="C#" %>
<%@ Import Namespace="System.Text.RegularExpressions" %>
<script runat="server">
  // The body of a communication e-mail (WebSite.Communication renders every e-mail from
  // /{lang}/emails/?idCustomer=..&idCommunication=..&lang=..[&key=value...]): the page's <title> is the subject
  // (SendEmail takes it), the body is the communication's HTML, in the language asked for.
  // Placeholders filled for the recipient: {0} the name, {1} the id, {2} the first name; {n:key} the value of
  // "key" in the address (the extra values the sender adds: {3:title}, {3:amount}, {3:barcode}...), empty when absent.
  // Links and pictures of the site (href="/...", src="/...") are made absolute, for the mail reader.
  protected WebSite.Communication Communication;
  protected string Lang;
  protected string Subject;
  protected string Body;
  string _name, _firstName, _id;

  void Page_PreInit(object sender, EventArgs e)
  {
    Lang = Request.QueryString["lang"];
    if (!Pos.Shared.Translation.IsLangSupport(Lang))
      Lang = LangOf(Request.Path) ?? "fr";
    Lang = Lang.ToLowerInvariant();
    Oblelor.Culture.Lang = Lang;
  }

  static string LangOf(string path)
  {
    var parts = (path ?? string.Empty).Split(new[] { '/', '?' });
    if (parts.Length > 1 && Pos.Shared.Translation.IsLangSupport(parts[1]))
      return parts[1];
    return null;
  }

  void Page_Load(object sender, EventArgs e)
  {
    var idCommunication = Pos.Shared.Util.StrToInt(Request.QueryString["idCommunication"], 0);
    var idCustomer = Pos.Shared.Util.StrToInt(Request.QueryString["idCustomer"], 0);
    if (idCommunication == 0)
    {
      Response.StatusCode = 404;
      Response.TrySkipIisCustomErrors = true;
      return;
    }
    Communication = WebSite.Communication.Select((WebSite.CommunicationType)idCommunication);

    var db = Oblelor.GlobalDb.DefaultNotNull;
    var customer = idCustomer == 0 ? null : db.Customers.Get(idCustomer);
    if (customer != null)
    {
      _name = customer.Name;
      _firstName = string.IsNullOrWhiteSpace(customer.FirstName) ? customer.Name : customer.FirstName;
    }
    else if (idCustomer != 0)
    {
      // Communication.SendSupplier gives the supplier's id (a category) as idCustomer.
      var supplier = db.Categories.Get(idCustomer);
      if (supplier != null)
        _name = _firstName = supplier.Title;
    }
    _id = idCustomer.ToString();

    Subject = Fill(Communication.Title, false);
    Body = AbsoluteLinks(Fill(Communication.Html, true));
  }

  string Fill(string text, bool html)
  {
    if (string.IsNullOrEmpty(text))
      return text;
    return Regex.Replace(text, @"\{(\d+)(?::(\w+))?\}", m =>
    {
      string value;
      if (m.Groups[2].Success)
        value = Request.QueryString[m.Groups[2].Value];
      else if (m.Groups[1].Value == "0")
        value = _name;
      else if (m.Groups[1].Value == "1")
        value = _id;
      else if (m.Groups[1].Value == "2")
        value = _firstName;
      else
        return m.Value;
      return html ? HttpUtility.HtmlEncode(value ?? string.Empty) : (value ?? string.Empty);
    });
  }

  string AbsoluteLinks(string html)
  {
    if (string.IsNullOrEmpty(html))
      return html;
    var site = ((Oblelor.ISettings)Pos.Shared.Settings.Current).GetFullUrl("/");
    if (!site.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !site.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
      site = Request.Url.GetLeftPart(UriPartial.Authority) + "/";
    return Regex.Replace(html, @"\b(href|src)\s*=\s*([""'])/(?!/)", m => m.Groups[1].Value + "=" + m.Groups[2].Value + site, RegexOptions.IgnoreCase);
  }
</script>
<!DOCTYPE html>
<html lang="<%= Lang %>">
<head>
  <meta charset="utf-8" />
  <title><%= HttpUtility.HtmlEncode(Subject) %></title>
</head>
<body>
<%= Body %>
</body>
</html>
