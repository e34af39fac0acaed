using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>The shop's catalogue (categories, brands, attribute facets, product listings, company info) and its cart, on a
  /// catalogue made through the program: a store and settings through the admin handlers, categories, brands, an attribute
  /// and products through the LightSpeed product import, and what no handler sets (star, event, group-only product, brand
  /// logo) through the program's classes.</summary>
  [Collection("program")]
  public class CatalogueTests
  {
    readonly ProgramFixture program;
    public CatalogueTests(ProgramFixture program) { this.program = program; }

    /// <summary>The catalogue made once for the tests of this class.</summary>
    class Catalogue
    {
      public string Tag, Category, SubCategory, Brand, BrandWithoutLogo, Attribute, Store;
      public int IdCategory, IdSubCategory, IdAttribute, IdRed, IdBlue, IdEvent, IdGroupOnly;
    }

    /// <summary>
    /// Shared by every test of the class. If Make throws, the field stays null and the next test
    /// builds the catalogue again.
    /// </summary>
    static Catalogue catalogue;
    static readonly SemaphoreSlim catalogueLock = new SemaphoreSlim(1, 1);

    static async Task<string> Upload(HttpClient client, string path, byte[] file, string name)
    {
      var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
      return await (await client.PostAsync(path, form)).Content.ReadAsStringAsync();
    }

    async Task<Catalogue> Made()
    {
      // The lock makes concurrent calls wait for one Make rather than each building its own
      // catalogue.
      await catalogueLock.WaitAsync();
      try { return catalogue ?? (catalogue = await Make()); }
      finally { catalogueLock.Release(); }
    }

    async Task<Catalogue> Make()
    {
      // The tag keeps this catalogue's names and codes apart from the other data in the program's
      // shared database, for example "Vetements 1a2b3c4d".
      var c = new Catalogue { Tag = Guid.NewGuid().ToString("N").Substring(0, 8) };
      c.Category = "Vetements " + c.Tag; c.SubCategory = "Chandails " + c.Tag; c.Brand = "Acme " + c.Tag;
      c.BrandWithoutLogo = "Zeta " + c.Tag; c.Attribute = "Taille " + c.Tag; c.Store = "Boutique " + c.Tag;

      var admin = await program.NewEmployeeClient("catalogue" + c.Tag, "pw" + c.Tag);

      // the default store, with its opening hours, and the company's settings
      var store = JObject.Parse(await Get(admin, "admin/api/store/add"));
      store["Name"] = c.Store;
      store["IsDefault"] = true;
      // Day 0 is closed and the others are open 09:00 to 17:00; CompanyPublicInfo... checks
      // Days[0] and Days[1].
      store["OpeningHours"] = new JObject { ["Days"] = new JArray(Enumerable.Range(0, 7).Select(d =>
        new JObject { ["Closed"] = d == 0, ["Open"] = "09:00:00", ["Close"] = "17:00:00" })) };
      Assert.Equal(c.Store, (string)JObject.Parse(await Post(admin, "admin/api/store/save", store))["Name"]);
      // The public-info test reads these four settings back as Name, Email, Phone and Address.
      foreach (var (key, value) in new[] { ("Name", "Chez " + c.Tag), ("Email", c.Tag + "@shop.example"), ("_Phone", "555-0100"), ("_Address", "1 rue " + c.Tag) })
        await SetSetting(admin, key, value);

      // The shop's product list exists before the import, as once a visitor came by: built within 20 s of the start, it
      // would come from the start's cached (empty) product list, and the products saved meanwhile would miss it.
      await Get(admin, "Api/Products");

      // categories, brands, the attribute and the products through the LightSpeed import; the pictures are downloaded
      // from the program itself
      string picture(string data) => $"http://127.0.0.1:{program.Port}/api/qrcode?size=120&data={data}{c.Tag}";
      var csv = new StringBuilder("Internal_ID;Internal_Variant_ID;Visible;Brand;FC_Title_Long;US_Title_Long;FC_Category_1;FC_Category_2;" +
                                  "US_Variant;FC_Variant;Price;Stock_Track;Stock_Level;SKU;Images\n");
      // Red and blue are in the sub-category, each with one value of the attribute. They give the
      // facets, listings and cart prices (19.99, so 2 give 39.98).
      csv.Append($"R{c.Tag};1;Y;{c.Brand};Chandail rouge {c.Tag};Red sweater;{c.Category};{c.SubCategory};Size:Small;{c.Attribute}:Petit;19.99;Y;5;RED{c.Tag};{picture("red")}\n");
      csv.Append($"B{c.Tag};2;Y;{c.Brand};Chandail bleu {c.Tag};Blue sweater;{c.Category};{c.SubCategory};Size:Large;{c.Attribute}:Grand;29.99;Y;3;BLUE{c.Tag};{picture("blue")}\n");
      // The event and the VIP product have no sub-category or variant, so they sit only in the
      // parent category; the event has no stock tracking.
      csv.Append($"E{c.Tag};3;Y;{c.BrandWithoutLogo};Atelier tricot {c.Tag};Knitting workshop;{c.Category};;;;15;N;;EVENT{c.Tag};{picture("event")}\n");
      csv.Append($"V{c.Tag};4;Y;{c.BrandWithoutLogo};Chandail VIP {c.Tag};VIP sweater;{c.Category};;;;99;Y;2;VIP{c.Tag};{picture("vip")}\n");
      var summary = JObject.Parse(await Upload(admin, "admin/import/lightspeed/product/upload", Encoding.UTF8.GetBytes(csv.ToString()), "products.csv"));
      Assert.Equal(4, (int)summary["Products"]["NbCreated"]);

      var logo = await program.NewClient().GetByteArrayAsync("api/qrcode?size=80&data=logo" + c.Tag);
      var idLogo = (int)JObject.Parse(await Upload(admin, "admin/api/image/upload?type=Product", logo, "logo.png"))["IdImage"];

      // what no handler sets, through the program's classes (the program reads its products once: restarted after)
      var output = program.RunOnProgramClasses($@"
var brand = db.Categories.FindByType(Pos.Shared.CategoryType.Brand).First(b => b.TitleFr == ""{c.Brand}"");
brand.ImageId = {idLogo}; brand.Save();
var red = Pos.Shared.Product.Cache(""RED{c.Tag}""); red.DateProductStar = DateTime.Now; red.Save();
var ev = Pos.Shared.Product.Cache(""EVENT{c.Tag}""); ev.Type = Pos.Shared.ProductType.Event; ev.DateAvailableAt = DateTime.Today.AddDays(7); ev.Save();
var vip = Pos.Shared.Product.Cache(""VIP{c.Tag}""); vip.VisibilityByGroup = new Pos.Shared.VisibilityByGroup {{ IdGroups = new HashSet<int> {{ 987 }} }}; vip.Save();
Console.WriteLine(""done"");");
      // The script's output is the failure message, so a compile or runtime error in it shows up
      // here.
      Assert.True(output.TrimEnd().EndsWith("done"), output);
      program.Restart();

      var tree = JArray.Parse(await Get(program.NewClient(), "Api/Categories?Level=2"));
      var category = tree.Single(t => (string)t["Title"] == c.Category);
      c.IdCategory = (int)category["Id"];
      c.IdSubCategory = (int)category["SubCategories"].Single()["Id"];
      var products = JArray.Parse(await Get(program.NewClient(), "Api/Products?Nb=1000&cat=" + c.IdCategory));
      // Product codes are the SKU column: a prefix followed by the tag.
      int id(string code) => (int)products.Single(p => (string)p["Code"] == code + c.Tag)["Id"];
      c.IdRed = id("RED"); c.IdBlue = id("BLUE"); c.IdEvent = id("EVENT"); c.IdGroupOnly = id("VIP");
      // The keys of Attribs are attribute ids; red has exactly one attribute, the imported one.
      c.IdAttribute = int.Parse(((JObject)products.Single(p => (int)p["Id"] == c.IdRed)["Attribs"]).Properties().Single().Name);
      return c;
    }

    /// <summary>
    /// A missing key gives a C# null, while an explicit JSON null gives a token of type Null; both
    /// count as null here.
    /// </summary>
    static bool IsNull(JToken token) => token == null || token.Type == JTokenType.Null;

    static int[] Ids(string json) => JArray.Parse(json).Select(p => (int)p["Id"]).ToArray();

    [Fact]
    public async Task CategoriesGiveTheTreeOfTheCategoriesWithProductsOnline()
    {
      var c = await Made();
      var client = program.NewClient();
      var tree = JArray.Parse(await Get(client, "Api/Categories?Level=2"));
      var category = tree.Single(t => (int)t["Id"] == c.IdCategory);
      Assert.Equal(c.SubCategory, (string)category["SubCategories"].Single()["Title"]);
      Assert.Contains($"-c{c.IdCategory}", (string)category["Url"]);
      // one level by default
      Assert.True(IsNull(JArray.Parse(await Get(client, "Api/Categories")).Single(t => (int)t["Id"] == c.IdCategory)["SubCategories"]));
    }

    [Fact]
    public async Task BrandListingCountsTheProductsOnlineAndBrandImageGivesTheBrandsWithALogo()
    {
      var c = await Made();
      var client = program.NewClient();
      var brands = JArray.Parse(await Get(client, "api/brand-listing"));
      // the group-only product is still online: it counts
      Assert.Equal(2, (int)brands.Single(b => (string)b["Name"] == c.Brand)["Count"]);
      Assert.Equal(2, (int)brands.Single(b => (string)b["Name"] == c.BrandWithoutLogo)["Count"]);

      var images = JArray.Parse(await Get(client, "Api/BrandImage"));
      Assert.EndsWith(".jpg", (string)images.Single(b => (string)b["Title"] == c.Brand)["Image"]);
      Assert.DoesNotContain(images, b => (string)b["Title"] == c.BrandWithoutLogo);
    }

    [Fact]
    public async Task AttributeFacetsCountTheProductsOfEachValue()
    {
      var c = await Made();
      var facets = JObject.Parse(await Get(program.NewClient(), $"api/ecommerce/product/search/attrib?idAttribQuery={c.IdAttribute}&idCategory={c.IdSubCategory}&nbProductsSample=1"));
      Assert.Equal(c.Attribute, (string)facets["attribName"]);
      Assert.Equal(2, (int)facets["totalCount"]);
      // Sorted by title, because the test does not depend on the order of the options.
      Assert.Equal(new[] { ("Grand", 1), ("Petit", 1) }, facets["options"].Select(o => ((string)o["title"], (int)o["nbProducts"])).OrderBy(o => o.Item1));
      Assert.Single(facets["sampleProducts"]);

      // filtered on one value: its products only, and no choice left to offer
      var petit = (int)facets["options"].Single(o => (string)o["title"] == "Petit")["idAttribValue"];
      var filtered = JObject.Parse(await Post(program.NewClient(), "api/ecommerce/product/search/attrib", new JObject {
        ["idAttribQuery"] = c.IdAttribute, ["idCategory"] = c.IdSubCategory,
        ["attribsFiltered"] = new JArray(new JObject { ["idAttrib"] = c.IdAttribute, ["values"] = new JArray(petit) }) }));
      Assert.Equal(1, (int)filtered["totalCount"]);
      // With the attribute filtered on one value, options comes back null rather than listing the
      // remaining choice.
      Assert.True(IsNull(filtered["options"]));
      Assert.Equal("Petit", (string)filtered["activeFilters"].Single()["values"].Single()["title"]);
    }

    [Fact]
    public async Task ListingsByCategoryAndByIdsGiveTheProducts()
    {
      var c = await Made();
      var client = program.NewClient();
      var bySub = JArray.Parse(await Get(client, $"api/listing/by-category?IdCat={c.IdSubCategory}"));
      Assert.Equal(new[] { c.IdBlue, c.IdRed }.OrderBy(i => i), bySub.Select(p => (int)p["Id"]).OrderBy(i => i));
      Assert.Equal("Chandail rouge " + c.Tag, (string)bySub.Single(p => (int)p["Id"] == c.IdRed)["Title"]);
      Assert.Equal(19.99m, (decimal)bySub.Single(p => (int)p["Id"] == c.IdRed)["Price"]);
      // the parent category holds its sub-categories' products, not the one of a customer group; Nb limits
      Assert.Equal(new[] { c.IdRed, c.IdBlue, c.IdEvent }.OrderBy(i => i), Ids(await Get(client, $"api/listing/by-category?IdCat={c.IdCategory}")).OrderBy(i => i));
      Assert.Single(Ids(await Get(client, $"api/listing/by-category?IdCat={c.IdCategory}&Nb=1")));
      Assert.Contains("idCat", (string)JObject.Parse(await Get(client, "api/listing/by-category"))["Message"]);

      // Compared without sorting: the answer keeps the order of the ids as given (blue, then red).
      Assert.Equal(new[] { c.IdBlue, c.IdRed }, Ids(await Get(client, $"api/listing/by-ids?Ids={c.IdBlue},{c.IdRed}")));
      Assert.Contains("ids", (string)JObject.Parse(await Get(client, "api/listing/by-ids"))["Message"]);
    }

    [Fact]
    public async Task ProductsNewAndStarProductsAndEventsGiveTheirProducts()
    {
      var c = await Made();
      var client = program.NewClient();
      var products = JArray.Parse(await Get(client, $"Api/Products?cat={c.IdSubCategory}"));
      Assert.Equal(new[] { c.IdBlue, c.IdRed }.OrderBy(i => i), products.Select(p => (int)p["Id"]).OrderBy(i => i));
      Assert.StartsWith($"http://127.0.0.1:{program.Port}/", (string)products[0]["Url"]);
      // An unknown id is skipped rather than failing the request.
      Assert.Equal(new[] { c.IdRed }, Ids(await Get(client, $"Api/Products?ids={c.IdRed},999999")));

      Assert.Contains(c.IdBlue, Ids(await Get(client, "Api/NewProducts?Nb=1000")));

      var star = Ids(await Get(client, "Api/StarProducts?Nb=1000"));
      Assert.Contains(c.IdRed, star);
      Assert.DoesNotContain(c.IdBlue, star);
      // the favourites are the star products, priced for a visitor (the handler has no session)
      var favorite = JObject.Parse(await Get(client, "api/favorites"))["Products"].Single(p => (int)p["Id"] == c.IdRed);
      Assert.Equal(19.99m, (decimal)favorite["Price"]);

      var events = JArray.Parse(await Get(client, "api/events?Nb=1000"));
      var workshop = events.Single(p => (int)p["Id"] == c.IdEvent);
      Assert.StartsWith("Atelier tricot " + c.Tag, (string)workshop["Title"]);
      Assert.DoesNotContain(events, p => (int)p["Id"] == c.IdRed);
    }

    [Fact]
    public async Task CompanyPublicInfoGivesTheCompanyAndTheOpeningHoursOfTheStores()
    {
      var c = await Made();
      var info = JObject.Parse(await Get(program.NewClient(), "api/company/public-info"));
      Assert.Equal("Chez " + c.Tag, (string)info["Name"]);
      Assert.Equal(c.Tag + "@shop.example", (string)info["Email"]);
      Assert.Equal("555-0100", (string)info["Phone"]);
      Assert.Equal("1 rue " + c.Tag, (string)info["Address"]);
      var hours = info["OpenHours"].Single(h => (string)h["StoreName"] == c.Store)["Hours"];
      Assert.True((bool)hours["Days"][0]["Closed"]);
      Assert.Equal("09:00:00", (string)hours["Days"][1]["Open"]);
    }

    [Fact]
    public async Task AddToCartPutsTheProductInTheSessionsCartAndCartUpdateChangesItsQuantity()
    {
      var c = await Made();
      var client = program.NewClient();
      var added = JObject.Parse(await Get(client, $"api/add-to-cart?idProduct={c.IdRed}&qty=2"));
      Assert.True(IsNull(added["Error"]));
      Assert.Equal(2, (int)added["NbItems"]);
      // 2 × 19.99 = 39.98.
      Assert.Equal(39.98m, (decimal)JObject.Parse(await Get(client, "api/cart-info"))["ItemsTotal"]);
      // another session has its own cart
      Assert.True(IsNull(JObject.Parse(await Get(program.NewClient(), "api/cart-info"))["NbItems"]));

      // the cart as its page shows it (CartUpdate without action), then the quantity of its line changed
      var line = Regex.Match(await Get(client, "ajax/CartUpdate.ashx"), "tag=([0-9a-f]{32}) value=2 ").Groups[1].Value;
      Assert.NotEmpty(line);
      Assert.Contains($"tag={line} value=3 ", await Get(client, $"ajax/CartUpdate.ashx?tag={line}&qty=3"));
      Assert.Equal(3, (int)JObject.Parse(await Get(client, "api/cart-info"))["NbItems"]);
      // A quantity of 0 removes the line, which leaves the cart empty, so NbItems is null.
      await Get(client, $"ajax/CartUpdate.ashx?tag={line}&qty=0");
      Assert.True(IsNull(JObject.Parse(await Get(client, "api/cart-info"))["NbItems"]));
    }

    [Fact]
    public async Task AddToCartRefusesAnUnknownProductAndOneHiddenFromTheCustomer()
    {
      var c = await Made();
      var client = program.NewClient();
      var unknown = JObject.Parse(await Get(client, "api/add-to-cart?idProduct=999999"));
      Assert.False((bool)unknown["Success"]);
      Assert.Equal("Product not found", (string)unknown["Message"]);
      Assert.Equal("idProduct not specified", (string)JObject.Parse(await Get(client, "api/add-to-cart"))["Message"]);

      // the product of a customer group, for an anonymous visitor
      Assert.False(IsNull(JObject.Parse(await Get(client, $"api/add-to-cart?idProduct={c.IdGroupOnly}"))["Error"]));
      Assert.True(IsNull(JObject.Parse(await Get(client, "api/cart-info"))["NbItems"]));
    }
  }
}
