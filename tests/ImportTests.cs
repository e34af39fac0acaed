/*
 * Integration tests for the back-office imports and for the product and image tools, run against a
 * program started only for them. ImportsProgram starts it, logs in one admin and saves a default
 * store. The tests build their inputs in memory (semicolon product exports, price lists, customer
 * text files, generated pictures), upload them as multipart forms, then check the summary counts
 * in the JSON answers and the products that the public API shows. The tool tests share one set of
 * products, built once behind a semaphore by TheTools. Until polls a call until its answer shows
 * the newly imported products.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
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
  /// <summary>The imports and the product tools get a program of their own: the tools work on every product of the database
  /// (they pad barcodes, delete the products without inventory) and the category copy switches the process's connection
  /// string while it runs, so they run once the other collections are done, not beside them.</summary>
  [CollectionDefinition("imports", DisableParallelization = true)]
  public class ImportsCollection : ICollectionFixture<ImportsProgram> { }

  /// <summary>The started program with an admin employee logged in and a store.</summary>
  public sealed class ImportsProgram : IAsyncLifetime
  {
    /// <summary>
    /// Set by InitializeAsync, which xUnit runs once before the first test of the collection; null
    /// before that.
    /// </summary>
    public ProgramFixture Program;
    public HttpClient Admin;
    public int IdStore;

    /// <summary>
    /// Starts the program, logs in a new admin employee and saves a default store, in that order,
    /// since saving a store needs the logged-in client.
    /// </summary>
    public async Task InitializeAsync()
    {
      Program = new ProgramFixture();
      // A random 8-hex-digit suffix keeps the employee apart from the employees of other runs on
      // the same database.
      var username = "import" + Guid.NewGuid().ToString("N").Substring(0, 8);
      Admin = await Program.NewEmployeeClient(username, "pw-" + username);
      // The store is saved directly with IsDefault true and its Id is read from the answer; the
      // recount upload and the minimum-quantity product both need this store id.
      var store = await Admin.PostAsync("admin/api/store/save", new StringContent("{\"Name\":\"Entrepôt\",\"IsDefault\":true}", Encoding.UTF8, "application/json"));
      IdStore = (int)JObject.Parse(await store.Content.ReadAsStringAsync())["Id"];
    }

    public Task DisposeAsync()
    {
      // The null check covers a ProgramFixture constructor that threw, leaving Program unset.
      Program?.Dispose();
      return Task.CompletedTask;
    }
  }

  /// <summary>The imports (LightSpeed products, SMS price list, Selletro customers and credit, inventory recount) and the
  /// product and image tools of the back office, on data made through the program.</summary>
  [Collection("imports")]
  public class ImportTests
  {
    /// <summary>
    /// Upload path of the semicolon product export that most tests use to create their products.
    /// </summary>
    const string LightSpeedPath = "admin/import/lightspeed/product/upload";
    const string SmsPath = "admin/api/import/sms/product-list-per-store";
    /// <summary>
    /// The column order must match the order in which Ls joins its values.
    /// </summary>
    const string LightSpeedHeader = "Internal_ID;Internal_Variant_ID;Visible;Brand;FC_Title_Long;US_Title_Long;US_Variant;FC_Variant;Price;Price_Cost;" +
                                    "Stock_Track;Stock_Level;EAN;SKU;FC_Category_1;US_Category_1;FC_Category_2;US_Category_2;Images";

    readonly ImportsProgram shop;
    public ImportTests(ImportsProgram shop) { this.shop = shop; }

    HttpClient Admin => shop.Admin;
    /// <summary>
    /// The placeholder picture is served by the running program on its own port, so an import that
    /// fetches images downloads it from the program itself.
    /// </summary>
    string Picture => $"http://127.0.0.1:{shop.Program.Port}/images/pos/photoNA.png";

    /// <summary>
    /// Random isn't thread-safe, so every use below takes a lock on it.
    /// </summary>
    static readonly Random Rnd = new Random();
    /// <summary>
    /// Unlike the core tests' version, no dash is added: "Chandails" becomes something like
    /// "Chandails1a2b3c4d".
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    static string Digits(int n)
    {
      // The first digit is 1 to 9 and the other n-1 are 0 to 9, so Digits(12) gives exactly 12
      // digits with no leading zero; the padding tests depend on the length staying the same when
      // the code is read as a number.
      lock (Rnd) return Rnd.Next(1, 10) + string.Concat(Enumerable.Range(1, n - 1).Select(_ => Rnd.Next(10)));
    }

    Task<JToken> Get(string path) => GetJson(Admin, path);

    Task<JToken> Post(string path, object body) => PostJson(Admin, path, body);

    /// <summary>A file posted as a form (multipart/form-data), with the options as JSON in the field inputparam.</summary>
    async Task<JToken> Upload(string path, string fileName, byte[] file, object inputparam = null)
    {
      var form = new MultipartFormDataContent();
      // The file goes in the form field "file" under the given file name.
      form.Add(new ByteArrayContent(file), "file", fileName);
      // The options field is added only when options are given, serialized as compact JSON.
      if (inputparam != null)
        form.Add(new StringContent(JToken.FromObject(inputparam).ToString(Newtonsoft.Json.Formatting.None)), "inputparam");
      // The body is parsed whatever the status, because failures also answer JSON with Success and
      // Message.
      var response = await Admin.PostAsync(path, form);
      return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Text files are sent as UTF-8 bytes, which keeps accented text such as "Entrepôt" or
    /// "Téléphone" intact.
    /// </summary>
    Task<JToken> Upload(string path, string fileName, string text, object inputparam = null) => Upload(path, fileName, Encoding.UTF8.GetBytes(text), inputparam);

    /// <summary>One line of a LightSpeed product export (semicolon CSV, header LightSpeedHeader).</summary>
    static string Ls(string title, string ean, string price, string stock, string category, string image = null, string sku = "",
      string brand = "", string variantEn = "Default", string variantFr = "Default", string subCategory = "", bool track = true)
    {
      // The values follow the header: a random internal id, a variant id prefixed "!ID:", visible
      // Y, the brand, the French title and an English copy, the English and French variants, the
      // price, a fixed cost of 1.00, Y or N for stock tracking, the stock level, EAN, SKU, the
      // category and its English copy, the sub-category (English copy only when it is non-empty)
      // and the image URL.
      return string.Join(";", Digits(6), "!ID:" + Digits(6), "Y", brand, title, title + " (en)", variantEn, variantFr, price, "1.00",
        track ? "Y" : "N", stock, ean, sku, category, category + " (en)", subCategory, subCategory == "" ? "" : subCategory + " (en)", image ?? "");
    }

    /// <summary>
    /// A trailing newline is added so that the last line ends like the others.
    /// </summary>
    static string LsFile(params string[] lines) => LightSpeedHeader + "\n" + string.Join("\n", lines) + "\n";

    /// <summary>The products shown in a category of the first level (admin/api/category/list/, then Api/Products?cat=).</summary>
    async Task<(int idCategory, JArray products)> ProductsOfCategory(string title, string database = "Oblelor")
    {
      // The category is looked up by title in the given database's list, and the last match is
      // taken when titles repeat.
      var category = (await Get("admin/api/category/list/?database=" + database)).Last(c => (string)c["Title"] == title);
      // At most 100 products are asked for, far more than any single test puts in one category.
      return ((int)category["Id"], (JArray)await Get($"Api/Products?Nb=100&cat={(int)category["Id"]}"));
    }

    /// <summary>
    /// For answers that nest their counts under Objs, then element type, then counter; a missing
    /// level counts as 0.
    /// </summary>
    static int Count(JToken stats, string type, string count) => (int?)stats["Objs"]?[type]?[count] ?? 0;
    /// <summary>
    /// For the product export summary, whose elements sit at the top level; a missing element
    /// counts as 0 created.
    /// </summary>
    static int Count(JToken summary, string element) => (int?)summary[element]?["NbCreated"] ?? 0;
    static int Updated(JToken summary, string element) => (int?)summary[element]?["NbUpdated"] ?? 0;

    /// <summary>Product.FindAll keeps its list 20 seconds: a tool that goes through every product sees new ones once it has
    /// expired. Calls the tool until <paramref name="done"/> holds for its answer.</summary>
    static async Task<T> Until<T>(Func<Task<T>> call, Func<T, bool> done)
    {
      // Polls once a second. After 45 seconds it returns the last answer as it is, so the caller's
      // own assertion reports the failure.
      var watch = Stopwatch.StartNew();
      while (true)
      {
        var answer = await call();
        if (done(answer) || watch.Elapsed > TimeSpan.FromSeconds(45)) return answer;
        await Task.Delay(1000);
      }
    }

    // ---------------------------------------------------------------- LightSpeed

    [Fact]
    public async Task LightSpeedImportCreatesTheProductsTheirCategoriesBrandVariantsAndStockThenUpdatesThem()
    {
      var category = Unique("Chandails");
      // A unique size name makes the size variant new to the database. Its two values S and L go
      // on the two lines.
      var (size, small, large) = (Unique("Size"), Unique("S"), Unique("L"));
      var (barcode1, barcode2) = (Digits(12), Digits(13));
      // The arguments fill, in order: SKU empty, a unique brand, the English and French variants,
      // and the sub-category "Laine".
      var line1 = Ls("Chandail rouge", barcode1, "19.99", "5", category, Picture, "", Unique("Marque"), $"{size}:{small}", $"Taille:{small}", "Laine");
      // The brand is read back from the fourth column so that the second line uses the same one.
      var brand = line1.Split(';')[3];
      var line2 = Ls("Chandail rouge", barcode2, "21.99", "3", category, Picture, "", brand, $"{size}:{large}", $"Taille:{large}", "Laine");

      var first = await Upload(LightSpeedPath, "produits.csv", LsFile(line1, line2));
      Assert.True(Count(first, "Products") == 2, first.ToString());
      Assert.Equal(2, Count(first, "Categories")); // the category and its sub-category
      Assert.Equal(1, Count(first, "Brands"));
      // The two lines share one size name with two values, which gives one variant.
      Assert.Equal(1, Count(first, "Variants"));
      // Both lines point at the same picture URL, which is imported as a single image.
      Assert.Equal(1, Count(first, "Images"));
      Assert.Equal(2, Count(first, "Inventory"));
      var (_, products) = await ProductsOfCategory(category);
      Assert.Equal(new[] { 19.99m, 21.99m }, products.Select(p => (decimal)p["Price"]).OrderBy(p => p));
      Assert.All(products, p => Assert.Equal(brand, (string)p["Brand"]));
      // Products list the sub-category "Laine" as their Category, even though they were fetched
      // through the top-level category.
      Assert.All(products, p => Assert.Equal("Laine", (string)p["Category"]));

      // the same file again, with a new price on one line and a new stock level on the other: the products are found by barcode
      var again = await Upload(LightSpeedPath, "produits.csv", LsFile(line1.Replace(";19.99;", ";17.50;"), line2.Replace(";3;", ";7;")));
      // Only the line whose price changed counts as an updated product. The stock change on the
      // other line counts under Inventory instead.
      Assert.True(Count(again, "Products") == 0 && Updated(again, "Products") == 1, again.ToString());
      // The second upload finds the category, sub-category, brand and variant by their existing
      // values and creates none of them.
      Assert.Equal(0, Count(again, "Categories") + Count(again, "Brands") + Count(again, "Variants"));
      Assert.Equal(1, Updated(again, "Inventory"));
      (_, products) = await ProductsOfCategory(category);
      Assert.Equal(new[] { 17.50m, 21.99m }, products.Select(p => (decimal)p["Price"]).OrderBy(p => p));
    }

    [Fact]
    public async Task LightSpeedFileWithoutItsHeaderLineIsRefusedByTheCsvReader()
    {
      // An empty file fails inside the CSV reader, and its message is passed on as Message with
      // Success false.
      var answer = await Upload(LightSpeedPath, "vide.csv", "");
      Assert.False((bool)answer["Success"]);
      Assert.StartsWith("No header record was found", (string)answer["Message"]);
    }

    // ---------------------------------------------------------------- SMS price list

    [Fact]
    public async Task SmsPriceListPreviewsThenCreatesAndUpdatesProductsByBarcode()
    {
      // a product already on the web site (with its picture), whose price the list changes
      var category = Unique("Fruits");
      // The known barcode is imported first through the product export at 3.00, so the price list
      // has a product to update.
      var known = Digits(12);
      await Upload(LightSpeedPath, "produits.csv", LsFile(Ls("Pommes", known, "3.00", "10", category, Picture)));
      var department = Unique("Sous-departement");
      // The file has title lines, a header, a sub-department line naming the department, then rows
      // with the UPC in column 1, the description in column 3 and the price in column 15 with a
      // decimal comma. Of the four rows, one updates, one creates, and the last two are refused
      // for the price "abc" and for a code that isn't digits.
      var list = string.Join("\n",
        "Rapport SMS;;;;;;;;;;;;;;",
        "Liste des produits en prix magasin;;;;;;;;;;;;;;",
        "Date effective : ;;2026-12-01;;;;;;;;;;;;",
        "UPC;;Description;;;;;;;;;;;;Prix",
        $"Sous-Dept :;;{department};;;;;;;;;;;;",
        $"{known};;Pommes Gala;;;;;;;;;;;;3,49",
        $"{Digits(12)};;Poires Bosc;;;;;;;;;;;;4,29",
        $"{Digits(12)};;Pain blanc;;;;;;;;;;;;abc",
        "CODE-12!;;Sans code;;;;;;;;;;;;1,00") + "\n";

      // The preview counts what it would create and update, and the price checked next is still
      // the old 3.00.
      var preview = await Upload(SmsPath, "prix.csv", list, new { IsPreview = true });
      Assert.True(Count(preview, "Product", "NbCreated") == 1 && Count(preview, "Product", "NbUpdated") == 1, preview.ToString());
      Assert.Equal(3.00m, (decimal)(await ProductsOfCategory(category)).products.Single()["Price"]);

      var import = await Upload(SmsPath, "prix.csv", list);
      Assert.True(Count(import, "Product", "NbCreated") == 1 && Count(import, "Product", "NbUpdated") == 1, import.ToString());
      // The errors come back in file order: the bad price first, then the bad barcode.
      Assert.Equal(new[] { "Prix invalide", "Code à barres invalide" }, import["Objs"]["Product"]["Errors"].Select(e => (string)e["Error"]));
      var product = (await ProductsOfCategory(category)).products.Single();
      Assert.Equal(3.49m, (decimal)product["Price"]);
      // The description from the list replaces the product's title as well as its price.
      Assert.Equal("Pommes Gala", (string)product["Title"]);
    }

    [Fact]
    public async Task SmsPriceListWithoutItsTitleLineImportsNothing()
    {
      // Without the title lines before the header nothing is read, so Objs comes back as an empty
      // object.
      var answer = await Upload(SmsPath, "prix.csv", $"UPC;;Description;;;;;;;;;;;;Prix\n{Digits(12)};;Poires;;;;;;;;;;;;4,29\n");
      Assert.Empty((JObject)answer["Objs"]);
    }

    // ---------------------------------------------------------------- Selletro

    [Fact]
    public async Task SelletroCustomersAreCreatedThenFoundByPhoneForTheirCreditBalance()
    {
      // Random local numbers behind fixed area codes, so each run's customers are new.
      var (phone1, phone2) = ("514" + Digits(7), "438" + Digits(7));
      var email = Unique("selletro") + "@example.test";
      // Each customer takes two lines: date, an optional number, phone and name, then a "Courriel
      // :" line whose address may be empty. A title line comes first.
      var customers = $"Liste des clients\n2026-12-01 123 {phone1} Jean Tremblay\n      Courriel : {email}\n" +
                      $"2026-12-02 {phone2} Marie Roy\n      Courriel :\n";
      var created = await Upload("admin/api/import/selletro/customer", "clients.txt", customers);
      Assert.True(Count(created, "Client", "NbCreated") == 2, created.ToString());
      var again = await Upload("admin/api/import/selletro/customer", "clients.txt", customers);
      // The same file again finds both customers and updates them instead of creating duplicates.
      Assert.True(Count(again, "Client", "NbCreated") == 0 && Count(again, "Client", "NbUpdated") == 2, again.ToString());

      // the balances: each customer found by phone; a new balance adds a credit entry, the same balance none
      string Balances(string first, string second) =>
        $"2026-12-01 123 {phone1} Jean Tremblay\n   T1:     T2: FE:    Limite: 0,00 Solde: {first}\n" +
        $"2026-12-02 {phone2} Marie Roy\n   Limite: 0,00 Solde: {second}\n";
      // The first balances update both customers and create a credit entry for each.
      var credit = await Upload("admin/api/import/selletro/customer-credit", "soldes.txt", Balances("40,50", "12,00"));
      Assert.True(Count(credit, "Client", "NbUpdated") == 2 && Count(credit, "Client", "NbCreated") == 0, credit.ToString());
      Assert.Equal(2, Count(credit, "CreditAccount", "NbCreated"));
      // Jean's balance is unchanged at 40,50 and is skipped; Marie's goes from 12,00 to 20,00 and
      // gets one updated entry.
      credit = await Upload("admin/api/import/selletro/customer-credit", "soldes.txt", Balances("40,50", "20,00"));
      Assert.True(Count(credit, "CreditAccount", "NbSkipped") == 1 && Count(credit, "CreditAccount", "NbUpdated") == 1, credit.ToString());

      // a preview counts without writing: the balance is still to change after it, the new customer still to create
      var preview = new { IsPreview = true };
      // The preview reports the change to 30,00, and the real upload that follows reports it
      // again, which shows the preview wrote nothing.
      Assert.Equal(1, Count(await Upload("admin/api/import/selletro/customer-credit", "soldes.txt", Balances("40,50", "30,00"), preview), "CreditAccount", "NbUpdated"));
      Assert.Equal(1, Count(await Upload("admin/api/import/selletro/customer-credit", "soldes.txt", Balances("40,50", "30,00")), "CreditAccount", "NbUpdated"));
      // A customer that the earlier uploads never saw, used to show the same for creation.
      var newcomer = $"2026-12-03 {"450" + Digits(7)} Luc Roy\n      Courriel : {Unique("apercu")}@example.test\n";
      Assert.Equal(1, Count(await Upload("admin/api/import/selletro/customer", "clients.txt", newcomer, preview), "Client", "NbCreated"));
      Assert.Equal(1, Count(await Upload("admin/api/import/selletro/customer", "clients.txt", newcomer), "Client", "NbCreated"));
    }

    [Fact]
    public async Task SelletroRowWithoutANameKeepsTheNameOfTheCustomerItFinds()
    {
      var phone = "514" + Digits(7);
      var email = Unique("noname") + "@example.test";
      await Upload("admin/api/import/selletro/customer", "clients.txt", $"2026-12-01 123 {phone} Jean Tremblay\n      Courriel : {email}\n");
      // The same phone with no name after it still matches the customer and counts as an update.
      var again = await Upload("admin/api/import/selletro/customer", "clients.txt", $"2026-12-01 123 {phone}\n      Courriel : {email}\n");
      Assert.True(Count(again, "Client", "NbUpdated") == 1, again.ToString());
      // The customer's name after the update is still the one from the first upload.
      Assert.Equal("Jean Tremblay", (string)(await Get("Api/Customers")).Single(c => (string)c["Email"] == email)["Name"]);
    }

    /// <summary>
    /// Three malformed files: a second line without a "Courriel" label, a title line followed by a
    /// record with no e-mail line, and a balance line without "Solde". Each is expected to fail
    /// with its own message.
    /// </summary>
    [Theory]
    [InlineData("admin/api/import/selletro/customer", "2026-12-01 123 5145550000 Jean Tremblay\n   Téléphone seulement\n", "Email not found")]
    [InlineData("admin/api/import/selletro/customer", "Clients\n2026-12-01 123 5145550000 Jean Tremblay\n", "Expecting lines in pairs")]
    [InlineData("admin/api/import/selletro/customer-credit", "2026-12-01 123 5145550000 Jean Tremblay\n   Limite: 0,00\n", "Credit not found")]
    public async Task SelletroFileOutOfItsLinePairsIsRefused(string path, string file, string error)
    {
      // A refused file is answered with Success false and the message of the failure.
      var answer = await Upload(path, "selletro.txt", file);
      Assert.False((bool)answer["Success"]);
      Assert.Equal(error, (string)answer["Message"]);
    }

    // ---------------------------------------------------------------- Inventory recount

    [Fact]
    public async Task InventoryRecountFileAddsTheCountedQuantitiesOfTheBarcodesItKnows()
    {
      var category = Unique("Recompte");
      var barcode = Digits(12);
      // The product starts with a stock of 4 in the category made for this test.
      var line = Ls("Bol", barcode, "5.00", "4", category, Picture);
      await Upload(LightSpeedPath, "produits.csv", LsFile(line));

      async Task<int> Recount(string file) =>
        int.Parse(await (await Admin.PostAsync($"admin/api/inventory-recount/upload?idStore={shop.IdStore}", new StringContent(file))).Content.ReadAsStringAsync());
      // The recount answers a bare integer, the count of barcodes it matched. The unknown barcode
      // and the line without a semicolon don't count, so 1 is expected. The call is polled until
      // it matches something, because the product is new.
      var matched = await Until(() => Recount($"{barcode};2\n{Digits(12)};3\nligne sans point-virgule\n"), n => n > 0);
      Assert.Equal(1, matched);

      // the stock is now 6: the same LightSpeed line at 6 changes nothing, at 4 it would
      var again = await Upload(LightSpeedPath, "produits.csv", LsFile(line.Replace(";4;", ";6;")));
      // No Inventory key means that no inventory row changed. Since 6 matches and 4 would not, the
      // recount added 2 to the stock rather than setting it to 2.
      Assert.True(again["Inventory"] == null, again.ToString());
    }

    // ---------------------------------------------------------------- Product tools

    /// <summary>The products the tools work on, imported once (LightSpeed, with stock unless said otherwise, in one category)
    /// and one with a minimum quantity saved through the program's classes.</summary>
    class Tools
    {
      /// <summary>
      /// The barcode lengths set up the tool cases: Pad11 has 10 digits, Pad12 and the SKU Code11
      /// have 11, and FiveZero is 8 digits followed by five zeros.
      /// </summary>
      public string Category, Pad11, Pad12, Code11, FiveZero, FiveZeroTitle, QtyMinCode;
      /// <summary>
      /// The answer of the barcode11 call that padded Pad11, kept because a later call no longer
      /// lists it.
      /// </summary>
      public JToken Pad11Answer;
      public int IdGone, IdKept, IdBroken, BrokenImage;
      public byte[] BrokenImageBytes;
    }

    /// <summary>
    /// Static so that every test instance shares one set of tool products, built by whichever test
    /// asks first.
    /// </summary>
    static Tools _tools;
    /// <summary>
    /// A semaphore rather than a lock, because the setup awaits HTTP calls and a lock body can't
    /// contain an await.
    /// </summary>
    static readonly SemaphoreSlim ToolsLock = new SemaphoreSlim(1, 1);

    async Task<Tools> TheTools()
    {
      // Tests that ask at the same time wait here, so the products are imported only once.
      await ToolsLock.WaitAsync();
      try
      {
        if (_tools != null) return _tools;
        // The codes come from Digits, so they keep their lengths with no leading zero until a tool
        // pads them.
        var tools = new Tools { Category = Unique("Outils"), Pad11 = Digits(10), Pad12 = Digits(11), Code11 = Digits(11),
          FiveZero = Digits(8) + "00000", FiveZeroTitle = Unique("Bananes au poids "), QtyMinCode = Unique("SEUIL") };
        // a picture that does not decode (for the img-invalid patch), which a product takes from its address
        tools.BrokenImageBytes = Encoding.ASCII.GetBytes(Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + new string('x', 200));
        // Uploaded like any product picture, so the broken file gets an image id that a product
        // can point at through its address.
        tools.BrokenImage = (int)(await Upload("admin/api/image/upload?type=Product", "casse.jpg", tools.BrokenImageBytes))["IdImage"];
        // The snippet runs in a separate process with the program's classes and saves a product
        // with a quantity of 1 and a minimum of 3 in the test store, then prints its id.
        var output = shop.Program.RunOnProgramClasses(
          $"var product = new Pos.Shared.Product {{ Code = \"{tools.QtyMinCode}\", TitleFr = \"Seuil\", Type = Pos.Shared.ProductType.InventoryProduct, Price = 2m }};\n" +
          $"var inventory = product.GetInventoryForStore({shop.IdStore});\ninventory.Qty = 1;\ninventory.QtyMin = 3;\nproduct.Save();\n" +
          "Console.WriteLine(\"product=\" + product.Id);\n", setSqlConnectionString: true);
        // A printed id starting with 1 to 9 shows that the product was saved.
        Assert.True(Regex.IsMatch(output, @"product=[1-9]"), output);
        // Seven products, one per tool case: the 10- and 11-digit barcodes, a numeric SKU with no
        // barcode, the five-zero barcode, one untracked with no stock, one in stock, and one whose
        // picture address is the broken image.
        var summary = await Upload(LightSpeedPath, "outils.csv", LsFile(
          Ls("Onze", tools.Pad11, "1.00", "2", tools.Category, Picture),
          Ls("Douze", tools.Pad12, "1.00", "2", tools.Category, Picture),
          Ls("Code", "", "1.00", "2", tools.Category, Picture, sku: tools.Code11),
          Ls(tools.FiveZeroTitle, tools.FiveZero, "1.00", "2", tools.Category, Picture),
          Ls("Sans stock", Digits(12), "1.00", "0", tools.Category, Picture, track: false),
          Ls("En stock", Digits(12), "1.00", "2", tools.Category, Picture),
          Ls("Vase", Digits(12), "1.00", "2", tools.Category, $"http://127.0.0.1:{shop.Program.Port}/i/{tools.BrokenImage}.jpg")));
        Assert.True(Count(summary, "Products") == 7, summary.ToString());
        var products = (await ProductsOfCategory(tools.Category)).products;
        // The ids of these three are kept for the deletion and image-patch tests.
        tools.IdGone = (int)products.Single(p => (string)p["Title"] == "Sans stock")["Id"];
        tools.IdKept = (int)products.Single(p => (string)p["Title"] == "En stock")["Id"];
        tools.IdBroken = (int)products.Single(p => (string)p["Title"] == "Vase")["Id"];
        // Product.FindAll keeps its list 20 seconds: the tools see these products once barcode11 pads the 10-digit one
        tools.Pad11Answer = await Until(() => Get("api/pad/barcode11"), answer => answer.Values<string>().Contains("0" + tools.Pad11));
        // The set is stored only after every step has passed; a failed setup leaves it null, and
        // the next test tries again.
        return _tools = tools;
      }
      finally { ToolsLock.Release(); }
    }

    [Fact]
    public async Task PadBarcode11AddsTheLeadingZeroToTenDigitBarcodesOnce()
    {
      var tools = await TheTools();
      Assert.Contains("0" + tools.Pad11, tools.Pad11Answer.Values<string>());
      // The 11-digit barcode is left alone by the 10-digit padding.
      Assert.DoesNotContain("0" + tools.Pad12, tools.Pad11Answer.Values<string>());
      var product = (await ProductsOfCategory(tools.Category)).products.Single(p => (string)p["Title"] == "Onze");
      // After padding, the product's Code shows the padded barcode.
      Assert.Equal("0" + tools.Pad11, (string)product["Code"]); // the longest barcode is the main one
      // A second call no longer lists it, so a barcode is padded only once.
      Assert.DoesNotContain("0" + tools.Pad11, (await Get("api/pad/barcode11")).Values<string>());
    }

    [Fact]
    public async Task PadBarcode12MovesANumericCodeToTheBarcodesAndPadsElevenDigitOnes()
    {
      var tools = await TheTools();
      // One call pads both the 11-digit barcode and the 11-digit numeric SKU, which it turns into
      // a barcode.
      var padded = (await Get("api/pad/barcode12")).Values<string>().ToList();
      Assert.Contains("0" + tools.Pad12, padded);
      Assert.Contains("0" + tools.Code11, padded);
      var code = (await ProductsOfCategory(tools.Category)).products.Single(p => (string)p["Title"] == "Code");
      Assert.Equal("0" + tools.Code11, (string)code["Code"]);
    }

    [Fact]
    public async Task FiveZeroBarcodesBecomeVariablePriceBarcodes()
    {
      var tools = await TheTools();
      // The tool answers the products whose barcodes it changed, with their titles and IdProduct.
      var changed = await Get("admin/api/product/barcode/5zero-to-variable-price");
      var product = changed.Single(p => (string)p["Title"] == tools.FiveZeroTitle);
      var shown = (await Get("Api/Products?ids=" + (int)product["IdProduct"])).Single();
      // The 13-digit code ending in five zeros becomes its first 8 digits followed by "*".
      Assert.Equal(tools.FiveZero.Substring(0, 8) + "*", (string)shown["Code"]);
      // A second run doesn't list the product again, since its code no longer ends in zeros.
      Assert.DoesNotContain((await Get("admin/api/product/barcode/5zero-to-variable-price")), p => (string)p["Title"] == tools.FiveZeroTitle);
    }

    [Fact]
    public async Task RemoveQtyMinClearsTheMinimumQuantities()
    {
      await TheTools();
      // Exactly one product has a minimum quantity, the one TheTools saved with QtyMin 3, and a
      // second call finds none left.
      Assert.Equal(1, (int)await Get("admin/api/product/remove-qty-min"));
      Assert.Equal(0, (int)await Get("admin/api/product/remove-qty-min"));
    }

    [Fact]
    public async Task DeleteProductNoInventoryDeletesOnlyTheProductsWithoutStock()
    {
      var tools = await TheTools();
      // The answer is a French sentence ending in the count. At least one deletion is expected,
      // since other tests may also leave products without stock.
      var answer = (string)await Get("admin/api/delete-product-no-inventory");
      Assert.True(int.Parse(Regex.Match(answer, @"^Produits effacé: (\d+)$").Groups[1].Value) >= 1, answer);
      // The untracked product with no stock is gone, and the stocked one from the same import
      // remains.
      Assert.Empty(await Get("Api/Products?ids=" + tools.IdGone));
      Assert.Single(await Get("Api/Products?ids=" + tools.IdKept));
    }

    // ---------------------------------------------------------------- Category copy from another database

    [Fact]
    public async Task CategoryCopyBringsTheProductsOfACategoryFromAnotherDatabaseOnce()
    {
      // Two products are imported into a new category, so the clone made next contains them too.
      var category = Unique("Copie");
      await Upload(LightSpeedPath, "produits.csv", LsFile(Ls("Tasse", Digits(12), "9.00", "1", category, Picture),
                                                          Ls("Soucoupe", Digits(12), "4.00", "1", category, Picture)));
      // the second database: a copy of this one (WebSite.Sql.CloneDb: backup and restore), with its folder in the admin
      // database OblelorAdmin (companies), which the copy reads to find the pictures
      var clone = Unique("Magasin");
      // The admin schema file creates the companies table when the admin database doesn't exist
      // yet.
      var schema = Path.Combine(shop.Program.RunDir, "app", "App_Data", "schema-admin.sql");
      // The snippet clones the database under a new name, creates the admin database if it is
      // missing, and records the clone with this program's app folder as its folder.
      var output = shop.Program.RunOnProgramClasses(
        $"WebSite.Sql.CloneDb(\"Oblelor\", \"{clone}\");\n" +
        $"if (!WebSite.Sql.IsDatabaseExist(\"OblelorAdmin\")) {{ WebSite.Sql.CreateDatabase(\"OblelorAdmin\"); WebSite.Sql.ExecuteFile(@\"{schema}\", \"OblelorAdmin\"); }}\n" +
        "using (var cn = WebSite.Sql.GetConnection(\"OblelorAdmin\")) {\n" +
        "  var cmd = new System.Data.SqlClient.SqlCommand(\"insert into companies ([database], folder) values (@database, @folder)\", cn);\n" +
        $"  cmd.Parameters.AddWithValue(\"@database\", \"{clone}\");\n" +
        $"  cmd.Parameters.AddWithValue(\"@folder\", @\"{Path.Combine(shop.Program.RunDir, "app")}\");\n" +
        "  cmd.ExecuteNonQuery();\n}\nConsole.WriteLine(\"cloned\");\n", setSqlConnectionString: true);
      // The last line printed shows that the whole snippet ran.
      Assert.True(output.Contains("cloned"), output);
      Assert.Contains(clone, (await Get("admin/api/database/list")).Values<string>());

      // The source category's id is read from the clone's own category list.
      var (idSource, _) = await ProductsOfCategory(category, clone);
      // The copy answers a tuple whose Item1 is the number of products copied, here the two in the
      // category.
      var copy = await Get($"admin/api/category/copy?database={clone}&idCat={idSource}");
      Assert.True((int?)copy["Item1"] == 2, copy.ToString());
      var (idCopy, copied) = await ProductsOfCategory(category);
      // The copy lands in a new category of the current database, whose id differs from the
      // source's.
      Assert.NotEqual(idSource, idCopy);
      // Each copied product is reduced to its title and whole price and sorted, which gives the
      // two expected entries.
      Assert.Equal(new[] { "Soucoupe 4", "Tasse 9" }, copied.Select(p => $"{p["Title"]} {(decimal)p["Price"]:0}").OrderBy(t => t));
      // The pictures are copied as well, so the products point at local /i/ image addresses.
      Assert.All(copied, p => Assert.StartsWith("/i/", (string)p["UrlImage"]));
      copy = await Get($"admin/api/category/copy?database={clone}&idCat={idSource}");
      Assert.True(copy.Type == JTokenType.Object && copy["Item1"] == null, copy.ToString()); // 0, left out as a default value
    }

    [Fact]
    public async Task CategoryListOfADatabaseStartsWithAllCategories()
    {
      var category = Unique("Liste");
      await Upload(LightSpeedPath, "produits.csv", LsFile(Ls("Crayon", Digits(12), "1.00", "1", category, null, subCategory: "Bois")));
      var list = await Get("admin/api/category/list/?database=Oblelor");
      // The list opens with a catch-all entry before the real categories.
      Assert.Equal("Tout les catégories", (string)list.First()["Title"]);
      Assert.Contains(list, c => (string)c["Title"] == category);
      Assert.DoesNotContain(list, c => (string)c["Title"] == "Bois"); // the first level only
      // a database's categories, and their copy, only for the product editing right
      Assert.Equal("Permission AdminApiCategoryList", (string)(await GetJson(shop.Program.NewClient(), "admin/api/category/list/?database=Oblelor"))["Error"]);
      Assert.Equal("Permission AdminApiCategoryCopy", (string)(await GetJson(shop.Program.NewClient(), "admin/api/category/copy?database=Oblelor&idCat=1"))["Error"]);
    }

    // ---------------------------------------------------------------- Images

    /// <summary>A small picture of one random colour, so that each is a new image (the uploads keep one per MD5).</summary>
    static byte[] Colour(ImageFormat format)
    {
      // A 40 by 30 bitmap, which the GIF test later expects back at the same size.
      using (var bitmap = new Bitmap(40, 30))
      using (var stream = new MemoryStream())
      {
        Color color;
        // A random colour makes each picture's content, and so its MD5, new.
        lock (Rnd) color = Color.FromArgb(Rnd.Next(256), Rnd.Next(256), Rnd.Next(256));
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        bitmap.Save(stream, format);
        // The saved bytes in the requested format.
        return stream.ToArray();
      }
    }

    [Fact]
    public async Task AdminImageUploadStoresThePictureOncePerContent()
    {
      var png = Colour(ImageFormat.Png);
      var answer = await Upload("admin/api/image/upload?type=Product", "photo.png", png);
      var id = (int)answer["IdImage"];
      // The image URL ends in .jpg even for a PNG.
      Assert.Equal($"/i/{id}.jpg", (string)answer["UrlImage"]);
      // The stored file is served back byte for byte as uploaded.
      Assert.Equal(png, await Admin.GetByteArrayAsync($"i/{id}.jpg"));
      // Uploading the same content under another name and without a type answers the first image's
      // id.
      Assert.Equal(id, (int)(await Upload("admin/api/image/upload", "copie.png", png))["IdImage"]);
    }

    [Fact]
    public async Task TrumbowygImageUploadAnswersTheEditorsFields()
    {
      var png = Colour(ImageFormat.Png);
      // The editor upload answers the fields "success" and "file" in lower case.
      var answer = await Upload("api/image/upload/Trumbowyg", "photo.png", png);
      Assert.True((bool)answer["success"]);
      Assert.Matches(@"^/i/\d+\.jpg$", (string)answer["file"]);
      // The leading slash is removed so that the path is resolved against the client's base
      // address.
      Assert.Equal(png, await Admin.GetByteArrayAsync(((string)answer["file"]).TrimStart('/')));
    }

    [Fact]
    public async Task GifPatchListsTheGifImagesAndRewritesThemAsJpegOrPng()
    {
      var id = (int)(await Upload("admin/api/image/upload?type=Product", "anime.gif", Colour(ImageFormat.Gif)))["IdImage"];
      // With ConvertToJpg false the patch only lists the GIF images; the stored file still starts
      // with the "GIF" signature.
      Assert.Contains(id, (await Post("admin/api/patch/img-gif", new { ConvertToJpg = false })).Values<int>());
      Assert.Equal("GIF", Encoding.ASCII.GetString(await Admin.GetByteArrayAsync($"i/{id}.jpg"), 0, 3));

      // With ConvertToJpg true the image is listed once more, this time while it is rewritten.
      Assert.Contains(id, (await Post("admin/api/patch/img-gif", new { ConvertToJpg = true })).Values<int>());
      // Images.CompressToJpg keeps the smaller of JPEG and PNG (PNG for a picture of one colour)
      using (var bitmap = new Bitmap(new MemoryStream(await Admin.GetByteArrayAsync($"i/{id}.jpg"))))
      {
        // The rewritten file decodes as JPEG or PNG, at the picture's original size.
        Assert.Contains(bitmap.RawFormat.Guid, new[] { ImageFormat.Jpeg.Guid, ImageFormat.Png.Guid });
        Assert.Equal(new Size(40, 30), bitmap.Size);
      }
      // Once rewritten, the image is no longer listed as a GIF.
      Assert.DoesNotContain(id, (await Post("admin/api/patch/img-gif", new { ConvertToJpg = false })).Values<int>());
    }

    [Fact]
    public async Task InvalidImagePatchListsThenDeletesTheImagesThatDoNotDecodeAndFreesTheirProducts()
    {
      var tools = await TheTools();
      // The product's image address ends in the broken image's id.
      Assert.Contains($"-{tools.BrokenImage}.jpg", (string)(await Get("Api/Products?ids=" + tools.IdBroken)).Single()["UrlImage"]);

      // With PerformDelete false the patch only lists the broken image; its bytes are still served
      // unchanged.
      Assert.Contains(tools.BrokenImage, (await Post("admin/api/patch/img-invalid", new { PerformDelete = false })).Values<int>());
      Assert.Equal(tools.BrokenImageBytes, await Admin.GetByteArrayAsync($"i/{tools.BrokenImage}.jpg"));
      // With PerformDelete true it is listed once more and deleted, so the next listing leaves it
      // out.
      Assert.Contains(tools.BrokenImage, (await Post("admin/api/patch/img-invalid", new { PerformDelete = true })).Values<int>());
      Assert.DoesNotContain(tools.BrokenImage, (await Post("admin/api/patch/img-invalid", new { PerformDelete = false })).Values<int>());
      // The product that used the deleted image falls back to the placeholder picture.
      Assert.Equal("/images/pos/photoNA.png", (string)(await Get("Api/Products?ids=" + tools.IdBroken)).Single()["UrlImage"]);
    }

    [Fact]
    public async Task InventoryRecountNeedsItsStore()
    {
      // Without the idStore parameter the recount refuses the file and answers a message.
      var response = await Admin.PostAsync("admin/api/inventory-recount/upload", new StringContent("123456789012;1\n"));
      Assert.Equal("idStore not specify", (string)JToken.Parse(await response.Content.ReadAsStringAsync())["Message"]);
    }
  }
}
