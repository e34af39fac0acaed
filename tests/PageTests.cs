using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The shop's pages and their routes: product pages (friendly URL, id URL, group), listings, the weekly flyer, CMS pages
  /// and product pictures.
  /// </summary>
  [Collection("program")]
  public class PageTests
  {
    /// <summary>
    /// The fixture is shared by the "program" collection, so these tests run one at a time and
    /// never beside those of PaymentTests.
    /// </summary>
    readonly ProgramFixture program;
    public PageTests(ProgramFixture program) { this.program = program; }

    /// <summary>The catalogue the page tests read, made once (see MakeShop).</summary>
    sealed class Shop
    {
      /// <summary>
      /// A six-character token from a new GUID, e.g. "pg3f9a1c". It goes into every title, URL,
      /// code and category so this catalogue stays apart from what other runs left in the database.
      /// </summary>
      public string Token;
      public int IdBoot, IdGloveSmall, IdGloveLarge, IdFlyer;
      public string GroupKey;
      public JObject BootApi;
    }

    /// <summary>
    /// The task is kept rather than its result, so tests that start together all await the same
    /// build. A build that fails stays faulted, and every later test gets the same exception.
    /// </summary>
    static Task<Shop> shop;
    static readonly object shopLock = new object();

    Task<Shop> GetShop()
    {
      // The lock makes sure MakeShop is called only once, even when two tests ask at the same
      // moment.
      lock (shopLock)
        return shop ??= MakeShop();
    }

    /// <summary>
    /// A boot imported with the LightSpeed product import (admin handler, its picture downloaded from the program), a group
    /// of two gloves (same title, one matrix attribute) and the week's flyer promotion made by the tills' classes, then a
    /// restart: RoutingOblelor reads the friendly URLs when the program starts.
    /// </summary>
    async Task<Shop> MakeShop()
    {
      var s = new Shop { Token = "pg" + Guid.NewGuid().ToString("N").Substring(0, 6) };
      // The picture is uploaded first because the CSV's Images column points at its URL on the
      // program itself. The import then downloads it back from 127.0.0.1.
      var (idPicture, _) = await UploadPicture(program.NewClient(), "Product", 400, 300);

      // The columns are separated by semicolons and come in FC/US pairs, French then English.
      // FC_URL and US_URL become the friendly paths that FriendlyUrlsShowTheProductInTheirLanguage
      // requests.
      var csv = "Internal_ID;Visible;Brand;FC_Title_Long;US_Title_Long;FC_Description_Long;US_Description_Long;FC_URL;US_URL;Price;Stock_Track;SKU;FC_Category_1;US_Category_1;Images\n"
        + $"{s.Token};Y;Marque {s.Token};Botte {s.Token};Boot {s.Token};Une botte chaude.;A warm boot.;botte-{s.Token};boot-{s.Token};89.99;N;B-{s.Token};"
        + $"Chaussures {s.Token};Shoes {s.Token};http://127.0.0.1:{program.Port}/i/{idPicture}.jpg\n";
      var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", "products.csv" } };
      var summary = JObject.Parse(await (await program.NewClient().PostAsync("admin/import/lightspeed/product/upload", form)).Content.ReadAsStringAsync());
      // Exactly one product and one image must be created; otherwise the lookups below would read
      // some other product.
      Assert.Equal(1, (int?)summary["Products"]?["NbCreated"]);
      Assert.Equal(1, (int?)summary["Images"]?["NbCreated"]);

      // In this interpolated string, doubled quotes and braces become plain quotes and braces in
      // the script. The script prints "boot <id>", "gloveP <id> <key>", "gloveG <id> <key>" and
      // "flyer <id>". The flyer runs from yesterday to six days ahead, so it is current whatever
      // day the tests run.
      var output = program.RunOnProgramClasses($@"
var boot = Pos.Shared.Product.FindAll(false).First(p => p.Code == ""B-{s.Token}"");
Console.WriteLine(""boot "" + boot.Id);
var category = WebSite.Admin.ImportProductHelper.GetCategoryOrCreated(""Gants {s.Token}"");
foreach (var size in new[] {{ ""P"", ""G"" }}) {{
  var glove = new Pos.Shared.Product {{ TitleFr = ""Gant {s.Token}"", TitleEn = ""Glove {s.Token}"", Price = size == ""P"" ? 12.5m : 14.5m }};
  glove.IdCategories.Add(category.Id);
  glove.IdCategoryDefault = category.Id;
  WebSite.Admin.ImportProductHelper.AddAttrib(glove, ""Pointure {s.Token}"", size, true);
  glove.AddPicture({idPicture});
  glove.Save();
  Console.WriteLine(""glove"" + size + "" "" + glove.Id + "" "" + glove.GroupByKey);
}}
var flyer = new Pos.Shared.Promotion {{ Template = Pos.Shared.Promotion.TemplateType.Flyer, ApplyToEveryone = true,
  InfoValidFrom = DateTime.Today.AddDays(-1), InfoValidTo = DateTime.Today.AddDays(6) }};
flyer.Save();
Console.WriteLine(""flyer "" + flyer.Id);
", mustSucceed: true);
      // Each line is keyed by its first word, and lines of fewer than two words are dropped.
      // ToDictionary throws if two lines start with the same word.
      var values = output.Split('\n').Select(l => l.Trim().Split(' ')).Where(p => p.Length >= 2).ToDictionary(p => p[0], p => p);
      s.IdBoot = int.Parse(values["boot"][1]);
      s.IdGloveSmall = int.Parse(values["gloveP"][1]);
      s.IdGloveLarge = int.Parse(values["gloveG"][1]);
      // Both gloves share the title, so the key of the large one is taken as the group's.
      s.GroupKey = values["gloveG"][2];
      s.IdFlyer = int.Parse(values["flyer"][1]);

      // The restart is needed after saving, since friendly URLs are only read when the program
      // starts.
      program.Restart();
      // The boot's listing entry is read after the restart; it gives Url, UrlCategory and
      // UrlBrand.
      s.BootApi = (JObject)JArray.Parse(await program.NewClient().GetStringAsync("api/listing/by-ids?Ids=" + s.IdBoot))[0];
      return s;
    }

    static async Task<(int Id, byte[] Jpeg)> UploadPicture(HttpClient client, string type, int width, int height)
    {
      // The generator is seeded from a new GUID rather than the clock, so pictures made in the
      // same instant get different background colours.
      var random = new Random(Guid.NewGuid().GetHashCode());
      byte[] jpeg;
      using (var bitmap = new Bitmap(width, height))
      using (var stream = new MemoryStream())
      {
        using (var g = Graphics.FromImage(bitmap))
        {
          g.Clear(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
          // The ellipse is half the picture, centred: for 400 x 300 it is 200 x 150 at (100, 75).
          g.FillEllipse(Brushes.White, width / 4, height / 4, width / 2, height / 2);
        }
        bitmap.Save(stream, ImageFormat.Jpeg);
        // These exact bytes are returned so PictureUrlAboveTheLargestSizeGivesTheUploadedPicture
        // can compare them with what is served.
        jpeg = stream.ToArray();
      }
      var form = new MultipartFormDataContent { { new ByteArrayContent(jpeg), "file", "picture.jpg" } };
      var answer = JObject.Parse(await (await client.PostAsync("admin/api/image/upload?type=" + type, form)).Content.ReadAsStringAsync());
      return ((int)answer["IdImage"], jpeg);
    }

    async Task<(HttpStatusCode Status, string Html)> Get(string url)
    {
      // A leading slash would make the path absolute and drop any path of the client's base
      // address.
      var response = await program.NewClient().GetAsync(url.TrimStart('/'));
      // The status is returned rather than checked, because some tests expect 404 pages.
      return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Gives an empty string when the page has no lang attribute.
    /// </summary>
    static string Lang(string html) => Regex.Match(html, "<html lang=\"(\\w+)\"").Groups[1].Value;

    /// <summary>
    /// Ids of the elements id="product-&lt;n&gt;", in page order.
    /// </summary>
    static IEnumerable<int> ProductIds(string html) => Regex.Matches(html, "id=\"product-(\\d+)\"").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value));

    [Fact]
    public async Task FriendlyUrlsShowTheProductInTheirLanguage()
    {
      var s = await GetShop();
      Assert.Equal("/botte-" + s.Token, (string)s.BootApi["Url"]);

      var fr = await Get("/botte-" + s.Token);
      Assert.Equal(HttpStatusCode.OK, fr.Status);
      Assert.Equal("fr", Lang(fr.Html));
      Assert.Contains($"<h1 class=\"product-title\">Botte {s.Token}</h1>", fr.Html);
      Assert.Contains("Une botte chaude.", fr.Html);

      var en = await Get("/boot-" + s.Token);
      Assert.Equal("en", Lang(en.Html));
      Assert.Contains($"<h1 class=\"product-title\">Boot {s.Token}</h1>", en.Html);
      Assert.Contains("$89.99", en.Html);
    }

    [Fact]
    public async Task ProductIdUrlShowsTheProductInFrenchAndInEnglish()
    {
      var s = await GetShop();
      var fr = await Get($"/fr/Produit-{s.IdBoot}-botte");
      Assert.Equal(HttpStatusCode.OK, fr.Status);
      Assert.Equal("fr", Lang(fr.Html));
      Assert.Contains($"Botte {s.Token}", fr.Html);
      // French prices put the comma first and the dollar sign after; English ones ($89.99) put the
      // sign first.
      Assert.Contains("89,99 $", fr.Html);
      Assert.Matches($"<img src=\"/i/[^\"]*\\d+\\.jpg", fr.Html);

      var en = await Get($"/en/Product-{s.IdBoot}-boot");
      Assert.Equal("en", Lang(en.Html));
      Assert.Contains($"Boot {s.Token}", en.Html);
      Assert.Contains("A warm boot.", en.Html);

      // the short address of the stickers' QR codes (Product.GetUrlShort)
      var qr = await Get($"/fr/Product.aspx?id={s.IdBoot}");
      Assert.Equal(HttpStatusCode.OK, qr.Status);
      Assert.Contains($"<h1 class=\"product-title\">Botte {s.Token}</h1>", qr.Html);
    }

    [Fact]
    public async Task GiftCardPrintLayoutIsAPageEvenWithoutItsTemplate()
    {
      // This test does not need the catalogue, so GetShop is not called.
      var page = await Get("/api/gift-card/print-layout");
      Assert.Equal(HttpStatusCode.OK, page.Status);
      Assert.StartsWith("<html>", page.Html);
      Assert.Contains("<div id=appGiftCard>", page.Html);
      // TrimEnd lets the page end with a line break.
      Assert.EndsWith("</html>", page.Html.TrimEnd());
    }

    [Fact]
    public async Task UnknownProductsAreNotFound()
    {
      var s = await GetShop();
      var byId = await Get("/fr/Produit-987654-rien");
      Assert.Equal(HttpStatusCode.NotFound, byId.Status);
      Assert.Contains("Produit introuvable", byId.Html);
      // An unknown friendly path is also a 404.
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/rien-" + s.Token)).Status);
    }

    [Fact]
    public async Task ProductGroupUrlShowsEachProductOfTheGroup()
    {
      var s = await GetShop();
      // The key is the French title with a dash for the space, in lower case: "Gant pg3f9a1c"
      // gives "gant-pg3f9a1c".
      Assert.Equal("gant-" + s.Token, s.GroupKey);

      var fr = await Get("/fr/T-" + s.GroupKey);
      Assert.Equal(HttpStatusCode.OK, fr.Status);
      // Sorted on both sides, because the page may list the two gloves in either order.
      Assert.Equal(new[] { s.IdGloveSmall, s.IdGloveLarge }.OrderBy(i => i), ProductIds(fr.Html).OrderBy(i => i));
      Assert.Contains($"Gant {s.Token}", fr.Html);

      var en = await Get("/en/T-" + s.GroupKey);
      Assert.Contains($"Glove {s.Token}", en.Html);
      // 14.50 $ is the large glove, which shows that the group page renders each product and not
      // just the first.
      Assert.Contains("$14.50", en.Html);
    }

    [Theory]
    [InlineData("category")]
    [InlineData("brand")]
    [InlineData("search")]
    public async Task ListingUrlShowsItsProducts(string kind)
    {
      var s = await GetShop();
      // The category and brand URLs come from the listing API. Search has the form
      // "/en/<words>-q".
      var url = kind == "category" ? (string)s.BootApi["UrlCategory"] : kind == "brand" ? (string)s.BootApi["UrlBrand"] : $"/en/{s.Token}-q";
      var listing = await Get(url);
      Assert.Equal(HttpStatusCode.OK, listing.Status);
      Assert.Equal(new[] { s.IdBoot }, ProductIds(listing.Html));
      // The product link follows the page's language.
      Assert.Contains(Lang(listing.Html) == "en" ? $"href=\"/boot-{s.Token}\"" : $"href=\"/botte-{s.Token}\"", listing.Html);
    }

    [Fact]
    public async Task ListingShowsAGroupOnceLinkedToItsGroupPage()
    {
      var s = await GetShop();
      var search = await Get($"/en/glove-{s.Token}-q");
      // The group must appear once, as a link to its page, and neither glove as a product of its
      // own.
      Assert.Single(Regex.Matches(search.Html, $"href=\"/en/T-{s.GroupKey}\"").Cast<Match>());
      Assert.Empty(ProductIds(search.Html).Intersect(new[] { s.IdGloveSmall, s.IdGloveLarge }));
      // 12.50 $ is the small glove, the lower price of the group.
      Assert.Contains("$12.50", search.Html);
    }

    [Theory]
    [InlineData("/fr/circulaire-de-la-semaine", "fr")]
    [InlineData("/en/flyer-of-the-week", "en")]
    public async Task WeeklyFlyerRedirectsToTheCurrentFlyerPromotion(string url, string lang)
    {
      var s = await GetShop();
      // The raw client is used so that the 302 itself, not the page it leads to, is checked.
      var response = await program.NewClient().GetAsync(url.TrimStart('/'));
      Assert.Equal(HttpStatusCode.Found, response.StatusCode);
      // Location may be relative, so it is resolved against the base address before its path is
      // compared.
      var location = new Uri(program.Http.BaseAddress, response.Headers.Location).AbsolutePath;
      Assert.Equal($"/{lang}/promotion-s{s.IdFlyer}", location);

      var promotion = await Get(location);
      Assert.Equal(HttpStatusCode.OK, promotion.Status);
      Assert.Equal(lang, Lang(promotion.Html));
    }

    async Task<HttpClient> Employee(string permissions)
    {
      // A new user for each call, so tests never share an employee.
      var user = "pages-" + Guid.NewGuid().ToString("N").Substring(0, 8);
      return await program.NewEmployeeClient(user, "secret-" + user, permissions);
    }

    static Task<HttpResponseMessage> SavePage(HttpClient client, JObject page)
    {
      return client.PostAsync("admin/api/generic-page", new StringContent(page.ToString(), Encoding.UTF8, "application/json"));
    }

    [Fact]
    public async Task CmsPageIsServedAtItsPathUntilDeleted()
    {
      var admin = await Employee("GestionPages");
      var token = Guid.NewGuid().ToString("N").Substring(0, 6);
      var page = new JObject {
        ["Title"] = new JObject { ["Fr"] = "À propos " + token, ["En"] = "About " + token },
        ["Content"] = new JObject { ["Fr"] = "<p>Nous vendons des bottes.</p>", ["En"] = "<p>We sell boots.</p>" },
        ["Path"] = new JObject { ["Fr"] = "a-propos-" + token, ["En"] = "/about-" + token },
        ["Visible"] = true
      };
      // The save answers with every page, so this page is picked out by its unique title.
      var saved = JArray.Parse(await (await SavePage(admin, page)).Content.ReadAsStringAsync()).Single(p => (string)p["Title"]["En"] == "About " + token);
      Assert.Equal("/a-propos-" + token, (string)saved["Path"]["Fr"]);
      // The stored path is read from the table too, not only from the answer.
      Assert.Equal("/a-propos-" + token, program.Query("select path from GenericPages where id = @id", ("@id", (int)saved["Id"])).Single()[0]);

      var fr = await Get("/a-propos-" + token);
      Assert.Equal(HttpStatusCode.OK, fr.Status);
      Assert.Equal("fr", Lang(fr.Html));
      Assert.Contains("<div class=\"page-content\"><p>Nous vendons des bottes.</p></div>", fr.Html);
      var en = await Get("/about-" + token);
      Assert.Contains("<div class=\"page-content\"><p>We sell boots.</p></div>", en.Html);
      Assert.Contains("About " + token, en.Html);

      // A page is deleted by saving it again with Delete set.
      saved["Delete"] = true;
      var rest = JArray.Parse(await (await SavePage(admin, (JObject)saved)).Content.ReadAsStringAsync());
      Assert.DoesNotContain(rest, p => (int)p["Id"] == (int)saved["Id"]);
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/a-propos-" + token)).Status);
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/about-" + token)).Status);
    }

    [Fact]
    public async Task CmsPageMovedToANewPathIsNoLongerServedAtTheOldOne()
    {
      var admin = await Employee("GestionPages");
      var token = Guid.NewGuid().ToString("N").Substring(0, 6);
      var page = new JObject {
        ["Title"] = new JObject { ["Fr"] = "Horaire " + token, ["En"] = "Hours " + token },
        ["Content"] = new JObject { ["Fr"] = "<p>Ouvert.</p>", ["En"] = "<p>Open.</p>" },
        ["Path"] = new JObject { ["Fr"] = "/horaire-" + token, ["En"] = "/hours-" + token },
        ["Visible"] = true
      };
      var saved = JArray.Parse(await (await SavePage(admin, page)).Content.ReadAsStringAsync()).Single(p => (string)p["Title"]["En"] == "Hours " + token);
      // Both paths change, so neither of the old ones may be served any more.
      saved["Path"] = new JObject { ["Fr"] = "/heures-" + token, ["En"] = "/opening-" + token };
      await SavePage(admin, (JObject)saved);
      Assert.Equal(HttpStatusCode.OK, (await Get("/heures-" + token)).Status);
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/horaire-" + token)).Status);
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/hours-" + token)).Status);
    }

    [Fact]
    public async Task CmsPageNeedsThePagesPermission()
    {
      var clerk = await Employee("PointOfSale");
      var token = Guid.NewGuid().ToString("N").Substring(0, 6);
      // Neither an English title nor any content is given; the save must fail for want of
      // permission alone.
      var page = new JObject { ["Title"] = new JObject { ["Fr"] = "Interdit" }, ["Path"] = new JObject { ["Fr"] = "/interdit-" + token } };
      var answer = JObject.Parse(await (await SavePage(clerk, page)).Content.ReadAsStringAsync());
      Assert.False((bool)answer["Success"]);
      Assert.Equal(HttpStatusCode.NotFound, (await Get("/interdit-" + token)).Status);
    }

    [Theory]
    [InlineData("Product", 200, 200)] // product pictures become square thumbnails
    [InlineData("Sticker", 200, 150)] // other pictures keep their ratio
    public async Task PictureUrlGivesAThumbnailOfTheAskedSize(string type, int width, int height)
    {
      var (id, _) = await UploadPicture(program.NewClient(), type, 400, 300);
      // The name before the id is arbitrary; only the id and size select the picture.
      var response = await program.NewClient().GetAsync($"i/manteau-rouge-{id}.jpg?size=200");
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      using (var image = Image.FromStream(new MemoryStream(await response.Content.ReadAsByteArrayAsync())))
      {
        Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
        Assert.Equal(new Size(width, height), image.Size);
      }
    }

    [Fact]
    public async Task PictureUrlAboveTheLargestSizeGivesTheUploadedPicture()
    {
      var (id, jpeg) = await UploadPicture(program.NewClient(), "Product", 400, 300);
      // 5000 is above the largest thumbnail size, so the uploaded JPEG comes back byte for byte.
      Assert.Equal(jpeg, await program.NewClient().GetByteArrayAsync($"i/manteau-{id}.jpg?size=5000"));
    }

    [Fact]
    public async Task UnknownPictureGivesThePhotoNotAvailableImage()
    {
      var response = await program.NewClient().GetAsync("i/rien-987654.jpg?size=200");
      Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
      Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
      // The 404 still carries a picture: the program's "not available" PNG, compared byte for
      // byte.
      Assert.Equal(File.ReadAllBytes(Path.Combine(program.Root, "web/images/pos/photoNA.png")), await response.Content.ReadAsByteArrayAsync());
    }
  }
}
