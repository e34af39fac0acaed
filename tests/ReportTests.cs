/*
 * Tests the back office's reports, downloads, product feeds and till-file import against one set
 * of data built through the running program. ReportData builds that set in order: stores and
 * products through admin endpoints, then customers, a cashier count and a reservation through a
 * script run on the program's classes, then newsletter and wishlist calls, then restocks, a loss
 * and three sales dropped one at a time as till files. ReportTests gets the set from its Data
 * class fixture, which builds it on the first test and returns the same instance to every later
 * test. Each test reads a report with the admin client and checks figures traced from those
 * transactions. A few tests drop further sales of their own, in their own store, or check only the
 * counts that sale does not touch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>
  /// The data the reports read, made once through the program: two stores (admin/api/store/add, store/save), products with
  /// their category and brand (the LightSpeed import), customers, a cashier count and a reservation saved by the program's
  /// classes in another process (as tools/create-employee.sh does; no handler makes them), the customers' newsletter
  /// subscription (api/newsletter), a wishlist (api/login, api/wishlist-add), and the restocks, adjustment and sales as
  /// the tills leave them: Transaction JSON files dropped in App_Data/Transactions/drop (ModuleTransactionDrop).
  /// </summary>
  public sealed class ReportData
  {
    public readonly ProgramFixture Program;
    /// <summary>
    /// Employee client made without the role argument the permission test passes; every report
    /// request and download goes through it.
    /// </summary>
    public readonly HttpClient Admin;
    /// <summary>
    /// Eight hex characters of a new Guid, appended to every name, email, SKU and code, so the
    /// tests pick their own rows out of reports that also hold other tests' data.
    /// </summary>
    public readonly string U = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Ids the constructor fills in: the two stores from store/save, then chair, table, lamp,
    /// Alice, Bob and the reservation from the script's output.
    /// </summary>
    public int Store1, Store2, Chair, Table, Lamp, Alice, Bob, Order;
    public string Store1Name, Store2Name;
    /// <summary>
    /// Six and five days ago: both fall before yesterday, where the daily sales report ends, and
    /// both leave room for the later sale dated three days ago.
    /// </summary>
    public DateTime Day1 = DateTime.Today.AddDays(-6), Day2 = DateTime.Today.AddDays(-5);

    /// <summary>
    /// Starts a day before Day1 so the restocks, dated Day1 less a day at 9:00, fall inside; with
    /// Day1 six days ago the range runs from seven days ago to five days ago.
    /// </summary>
    public string Range => $"from={Day1.AddDays(-1):yyyy-MM-dd}&to={Day2:yyyy-MM-dd}";
    /// <summary>
    /// A month long before anything the tests make, so every report over it must hold none of these
    /// tests' sales, restocks or losses.
    /// </summary>
    public static string EmptyRange => "from=2001-01-01&to=2001-01-31";

    /// <summary>
    /// The order of steps matters: the script needs the store ids and the imported SKUs, the drops
    /// need the customer ids, and the reports need the drops consumed.
    /// </summary>
    public ReportData(ProgramFixture program)
    {
      Program = program;
      var username = "rep" + U;
      // Blocks on the task; the same username is the till employee in the drops and the cashier
      // count.
      Admin = program.NewEmployeeClient(username, "pw-" + username).Result;
      (Store1, Store1Name) = NewStore("Nord " + U);
      (Store2, Store2Name) = NewStore("Sud " + U);
      // the products, their category and brand through the LightSpeed import (the chair's picture downloaded from the
      // program itself); stock comes with the restocks below
      var csv = "Internal_ID;Internal_Variant_ID;Visible;Brand;FC_Title_Long;US_Title_Long;FC_Description_Long;FC_Category_1;US_Category_1;" +
        "Price;Price_Cost;Stock_Track;SKU;Images\n" +
        $"C{U};1;Y;Marque {U};Chaise {U};Chair {U};Chaise de bois;Meubles {U};Furniture {U};10;4;Y;CH{U};" +
        $"http://127.0.0.1:{program.Port}/api/qrcode?size=60&data=chair{U}\n" +
        $"T{U};2;Y;Marque {U};Table {U};Table {U};;;;25;10;Y;TA{U};\n" +
        $"L{U};3;Y;;Lampe {U};Lampe {U};;;;7;3;Y;LA{U};\n";
      // The CSV goes up as a multipart field named "file" with a .csv file name, UTF-8 encoded so
      // the accented titles survive.
      var import = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", "products.csv" } };
      // The import answers with a summary; Products.NbCreated must be 3, one per CSV row, and the
      // summary is shown if not.
      var summary = Call(Admin.PostAsync("admin/import/lightspeed/product/upload", import));
      Assert.True(3 == (int?)JObject.Parse(summary)["Products"]?["NbCreated"], summary);
      // the feed lists the products that can be exported (no handler marks a product to be exported)
      Assert.Contains("\"Error\":null", Call(Admin.GetAsync("admin/api/setting?key=ExportAll&value=true")));

      // What no handler makes, through the program's classes. A new database has no tax: the reservation's save
      // computes its taxes (the tax's own broadcast fails outside the program).
      var made = program.RunOnProgramClasses($@"
if (Pos.Shared.Tax.Select('S') == null) try {{ new Pos.Shared.Tax {{ TaxCode = 'S', TaxName = ""Exempt"" }}.Save(); }} catch (Exception) {{ }}
var chair = Pos.Shared.Product.Cache(""CH{U}""); var table = Pos.Shared.Product.Cache(""TA{U}""); var lamp = Pos.Shared.Product.Cache(""LA{U}"");
var alice = new Pos.Shared.Customer {{ Email = ""alice{U}@example.test"", Name = ""Alice {U}"", Phone = ""5145550101"", BirthDay = new DateTime(1980, 2, 29) }};
alice.SetPassword(""pw-alice""); alice.Save();
var bob = new Pos.Shared.Customer {{ Email = ""bob{U}@example.test"", Name = ""Bob {U}"", Phone = ""5145550102"" }};
bob.Save();
new Pos.Shared.Customer {{ Email = ""roy{U}@example.test"", Name = ""Roy, {U} Marie"" }}.Save();
new Pos.Shared.CashierCounts {{ IdStore = {Store2}, IdPos = 1, Name = ""Caisse {U}"", Employe = ""{username}"", Depot = 123.45m }}.Save();
var order = new Pos.Shared.InternetOrder {{ IdCustomer = alice.Id, IdStore = {Store1}, Status = Pos.Shared.InternetOrderStatus.Completed, SecurityDepositMade = 20m }};
order.Lines.Add(new Pos.Shared.OrderLine {{ IdProduct = table.Id, Quantity = 2, Reserved = true }});
order.Save(""Reservation"");
Console.WriteLine($""made {{chair.Id}} {{table.Id}} {{lamp.Id}} {{alice.Id}} {{bob.Id}} {{order.Id}}"");
");
      // The script's output may hold other text, so only the digits and spaces after "made" are
      // taken.
      var ids = Regex.Match(made, @"made ([\d ]+)");
      Assert.True(ids.Success, made);
      // Six ints in the order the script prints them; a missing one throws here rather than
      // leaving a zero id.
      var n = ids.Groups[1].Value.Trim().Split(' ').Select(int.Parse).ToArray();
      (Chair, Table, Lamp, Alice, Bob, Order) = (n[0], n[1], n[2], n[3], n[4], n[5]);

      // the customers subscribe to the newsletter (the program saves them and refreshes its customer list)
      foreach (var email in new[] { $"alice{U}@example.test", $"bob{U}@example.test" })
        Assert.Contains("\"Added\":true", Call(Admin.PostAsync("api/newsletter", Json(new { Email = email }))));
      // A client with no employee session; it logs in as Alice with the password the script set,
      // and the wishlist-add answer must name the chair's id.
      var shopper = program.NewClient();
      Assert.Contains("true", Call(shopper.PostAsync("api/login", Json(new { Email = $"alice{U}@example.test", Password = "pw-alice" }))));
      Assert.Contains(Chair.ToString(), Call(shopper.GetAsync("api/wishlist-add?idProduct=" + Chair)));

      // what the tills leave in the drop folder: restocks (negative quantities bring stock in), a loss, three sales
      var restock = Day1.AddDays(-1).AddHours(9);
      // Type 2 with negative quantities brings stock in at price 0: the first store gets 20
      // chairs, 10 tables and 5 lamps.
      Drop(new { IdStore = Store1, TypeInt = 2, DateCreated = restock, Employee = username,
        Lines = new[] { Line(Chair, -20, 0), Line(Table, -10, 0), Line(Lamp, -5, 0) } });
      // The second store gets 8 chairs; 20 + 8 = 28 is the chair's BuyQty, and 28 × 4 cost = 112
      // its BuyTotalCost.
      Drop(new { IdStore = Store2, TypeInt = 2, DateCreated = restock, Employee = username, Lines = new[] { Line(Chair, -8, 0) } });
      // Type 8 is the loss: 2 chairs at 10 under reason "Casse" plus U, leaving the first store 18
      // chairs; cost 2 × 4 = 8 and price 2 × 10 = 20 in the adjustment report.
      Drop(new { IdStore = Store1, TypeInt = 8, DateCreated = Day1.AddHours(10), Employee = username, AdjustementCategory = "Casse " + U,
        Lines = new[] { Line(Chair, 2, 10) } });
      // Alice buys 3 chairs at 10 = 30 on Day1, leaving the first store 15 chairs.
      Drop(new { IdStore = Store1, IdCustomer = Alice, TypeInt = 1, DateCreated = Day1.AddHours(11), Employee = username, CashierName = username,
        Total = 30m, Lines = new[] { Line(Chair, 3, 10) }, Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 30m } } });
      // Bob buys 2 tables at 25 less a discount of 5 = 45 on Day2. Cash of 110 also pays a 50 gift
      // card, and StoreCredit of -15 leaves him a credit note of 15: 110 − 15 = 45 + 50.
      Drop(new { IdStore = Store1, IdCustomer = Bob, TypeInt = 1, DateCreated = Day2.AddHours(14), Employee = username, CashierName = username,
        Total = 45m, Lines = new[] { new { IdProduct = Table, Qty = 2m, UnitPrice = 25m, Discount = 5m, TaxCode = "S", PromotionalCodeUsed = "PROMO" + U } },
        Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 110m, ["StoreCredit"] = -15m },
          GiftToActivate = new[] { new { Number = "GC" + U, Amount = 50m } } } });
      // Alice buys 1 chair at 10 in the second store on Day2, leaving it 7 chairs; the chair's
      // stock is 15 + 7 = 22 and Alice's purchases total 40 over two invoices.
      Drop(new { IdStore = Store2, IdCustomer = Alice, TypeInt = 1, DateCreated = Day2.AddHours(15), Employee = username, CashierName = username,
        Total = 10m, Lines = new[] { Line(Chair, 1, 10) }, Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 10m } } });
      // Each Drop already waited for its own file; this waits up to 30 s (300 × 100 ms) for the
      // whole folder and fails if anything is left.
      var drop = Path.Combine(program.RunDir, "app", "App_Data", "Transactions", "drop");
      for (int i = 0; i < 300 && Directory.EnumerateFiles(drop).Any(); i++)
        Thread.Sleep(100);
      Assert.Empty(Directory.EnumerateFiles(drop));
      // the program keeps its list of every product 20 seconds
      for (int i = 0; i < 60 && !Call(Admin.GetAsync("admin/api/report/product-not-sold")).Contains(U); i++)
        Thread.Sleep(500);
    }

    /// <summary>
    /// Line of a till file with tax code S, the tax the script makes when the database has none.
    /// </summary>
    static object Line(int idProduct, decimal qty, decimal price) => new { IdProduct = idProduct, Qty = qty, UnitPrice = price, TaxCode = "S" };

    /// <summary>
    /// Counts this instance's drops so each temporary file name is new.
    /// </summary>
    int dropped;
    /// <summary>
    /// Puts one till file in the drop folder and waits up to 30 s for the program to take it. The
    /// file is written first in RunDir, outside the drop folder, then moved in, so it shows up
    /// there only once it is whole. The wait gives up silently after the timeout, and the checks
    /// later in the constructor catch a file left behind.
    /// </summary>
    public void Drop(object transaction)
    {
      var folder = Path.Combine(Program.RunDir, "app", "App_Data", "Transactions", "drop");
      var temp = Path.Combine(Program.RunDir, $"till-{U}-{++dropped}.json");
      File.WriteAllText(temp, JToken.FromObject(transaction).ToString());
      File.Move(temp, Path.Combine(folder, Path.GetFileName(temp)));
      // one at a time, in the order the tills made them
      for (int i = 0; i < 300 && File.Exists(Path.Combine(folder, Path.GetFileName(temp))); i++)
        Thread.Sleep(100);
    }

    /// <summary>
    /// store/add answers with a new store's JSON; only its name is changed before store/save, whose
    /// answer gives the id and the name as saved.
    /// </summary>
    public (int, string) NewStore(string name)
    {
      var store = JObject.Parse(Call(Admin.GetAsync("admin/api/store/add")));
      store["Name"] = name;
      var saved = JObject.Parse(Call(Admin.PostAsync("admin/api/store/save", new StringContent(store.ToString(), Encoding.UTF8, "application/json"))));
      return ((int)saved["Id"], (string)saved["Name"]);
    }

    /// <summary>
    /// Blocks on the request and returns the body whatever the status code, so error answers reach
    /// the JSON checks too.
    /// </summary>
    public static string Call(Task<HttpResponseMessage> request) => request.Result.Content.ReadAsStringAsync().Result;
  }

  /// <summary>The reports get a program of their own: the daily sales run from the day of the first sale saved (lowest
  /// number) to yesterday, so another test's sale of today saved before these would leave no day to report.</summary>
  [CollectionDefinition("reports", DisableParallelization = true)]
  public class ReportsCollection : ICollectionFixture<ProgramFixture> { }

  /// <summary>Reports and downloads of the back office, on the data of <see cref="ReportData"/>.</summary>
  [Collection("reports")]
  public class ReportTests : IClassFixture<ReportTests.Data>
  {
    /// <summary>Made once for the class, on the program the collection starts.</summary>
    public sealed class Data
    {
      /// <summary>
      /// Built on the first call to Get, then returned to every later test of the class.
      /// </summary>
      ReportData made;
      /// <summary>
      /// The lock and ??= make sure only one ReportData is built, even if two calls arrive at once.
      /// </summary>
      public ReportData Get(ProgramFixture program) { lock (this) return made ??= new ReportData(program); }
    }

    readonly ReportData data;
    /// <summary>
    /// xUnit makes a new ReportTests for each test, so each one fetches the shared data here.
    /// </summary>
    public ReportTests(ProgramFixture program, Data fixture) { data = fixture.Get(program); }


    [Fact]
    public void SalesByDayGivesEachStoreItsDailySalesAndTheDownloadOneSheetPerStore()
    {
      // One entry per store, each with a list of days holding NbSales and TotalSales.
      var stores = JArray.Parse(Get("admin/api/sales-by-day"));
      // the days reported run from the day of the first sale saved (lowest number) to yesterday
      Assert.DoesNotContain(stores.SelectMany(s => s["Sales"]), d => (DateTime)d["Date"] >= DateTime.Today);
      // First store: Alice's 30 on Day1 and Bob's 45 on Day2, each a single sale; the list is
      // sorted by date before comparing.
      var north = stores.Single(s => (int)s["IdStore"] == data.Store1)["Sales"];
      Assert.Equal(new[] { (data.Day1, 1, 30m), (data.Day2, 1, 45m) },
        north.Select(d => ((DateTime)d["Date"], (int)d["NbSales"], (decimal)d["TotalSales"])).OrderBy(d => d.Item1));
      var south = stores.Single(s => (int)s["IdStore"] == data.Store2)["Sales"];
      // Second store: only Alice's chair at 10 on Day2, so any other day listed there fails the
      // check.
      Assert.Equal(new[] { (data.Day2, 1, 10m) }, south.Select(d => ((DateTime)d["Date"], (int)d["NbSales"], (decimal)d["TotalSales"])));

      // The download is an Excel workbook with one sheet named after each store.
      using (var book = new XLWorkbook(new MemoryStream(Download("admin/api/download-report-sales-by-day", out _))))
      {
        var sheet = book.Worksheet(data.Store1Name);
        // Row 1 holds the headers and is skipped; columns 1 to 3 are the date, the number of sales
        // and the total.
        var rows = sheet.RowsUsed().Skip(1).Select(r => (r.Cell(1).GetDateTime(), r.Cell(2).GetValue<int>(), r.Cell(3).GetValue<decimal>()));
        Assert.Equal(new[] { (data.Day1, 1, 30m), (data.Day2, 1, 45m) }, rows.OrderBy(r => r.Item1));
        // Row 2, column 3 of the second store's sheet is its only day's total, 10.
        Assert.Equal(10m, book.Worksheet(data.Store2Name).Cell(2, 3).GetValue<decimal>());
      }
    }

    [Fact]
    public void SalesByPromotionListsEachSoldLineWithItsDiscountAndPromotionAndNothingInAnEmptyRange()
    {
      // The download takes the range in its query and answers with a workbook.
      using (var book = new XLWorkbook(new MemoryStream(Download("Api/SalesByPromotion?" + data.Range, out _))))
      {
        // Keeps the rows with a cell holding U: the three sold lines (two chair sales and Bob's
        // tables); the header has no U.
        var rows = book.Worksheet(1).RowsUsed().Where(r => r.Cells().Any(c => c.GetString().Contains(data.U))).ToList();
        Assert.Equal(3, rows.Count);
        // Bob's line is the only one carrying a promotion code.
        var promo = rows.Single(r => r.Cells().Any(c => c.GetString() == "PROMO" + data.U));
        Assert.Equal("Bob " + data.U, promo.Cell(3).GetString());
        // Columns 6, 8 and 10 hold quantity 2, unit price 25 and discount 5.
        Assert.Equal(2m, promo.Cell(6).GetValue<decimal>());
        Assert.Equal(25m, promo.Cell(8).GetValue<decimal>());
        Assert.Equal(5m, promo.Cell(10).GetValue<decimal>());
      }
      // In the empty range only the header row is used.
      using (var book = new XLWorkbook(new MemoryStream(Download("Api/SalesByPromotion?" + ReportData.EmptyRange, out _))))
        Assert.Single(book.Worksheet(1).RowsUsed());
    }

    [Fact]
    public void SalesDetailsListsTheSoldLinesOfTheChosenStoresAndNothingInAnEmptyRange()
    {
      // The stores filter limits the lines to the first store, so Alice's sale in the second store
      // is left out.
      var lines = JArray.Parse(Get($"Admin/SalesDetails?{data.Range}&stores={data.Store1}"));
      // Price is the line's amount after discount (2 × 25 − 5 = 45) and Cost is quantity × unit
      // cost: 3 × 4 = 12 and 2 × 10 = 20.
      Assert.Equal(new[] { ("Alice " + data.U, 3m, 30m, 12m), ("Bob " + data.U, 2m, 45m, 20m) },
        lines.Select(l => ((string)l["Name"], (decimal)l["Qty"], (decimal)l["Price"], (decimal)l["Cost"])).OrderBy(l => l.Item1));
      Assert.All(lines, l => Assert.Equal(data.Store1Name, (string)l["Store"]));
      // Without a store filter all three sold lines show.
      Assert.Equal(3, JArray.Parse(Get("Admin/SalesDetails?" + data.Range)).Count(l => ((string)l["Name"]).EndsWith(data.U)));
      Assert.Empty(JArray.Parse(Get("Admin/SalesDetails?" + ReportData.EmptyRange)));
    }

    [Fact]
    public void BuyInventorySellGroupsByBrandThenProductWithWhatWasBoughtAndSoldInTheRange()
    {
      // Groups by brand then by product, keyed here by product title; the lamp has no brand but is
      // still listed.
      var groups = JObject.Parse(Get($"admin/api/report/buy-inv-sell?{data.Range}&group1=Brand&group2=Product"))["Groups"]
        .Where(g => ((string)g["SubGroup"]).EndsWith(data.U)).ToDictionary(g => (string)g["SubGroup"]);
      var chair = groups["Chaise " + data.U];
      Assert.Equal("Marque " + data.U, (string)chair["Group"]);
      // Chair: 28 bought for 112, 22 in stock (28 − 2 lost − 4 sold), 4 sold for 40.
      Assert.Equal((28m, 112m, 22m, 4m, 40m), ((decimal)chair["BuyQty"], (decimal)chair["BuyTotalCost"], (decimal)chair["InvQty"], (decimal)chair["SellQty"], (decimal)chair["SellSold"]));
      var table = groups["Table " + data.U];
      Assert.Equal("Marque " + data.U, (string)table["Group"]);
      // Table: 10 bought, 8 in stock, 2 sold for 50 before the discount of 5, which shows as
      // SellRebate.
      Assert.Equal((10m, 8m, 2m, 50m, 5m), ((decimal)table["BuyQty"], (decimal)table["InvQty"], (decimal)table["SellQty"], (decimal)table["SellSold"], (decimal)table["SellRebate"]));
      // The lamp never sold, so its stock is the 5 restocked.
      Assert.Equal(5m, (decimal)groups["Lampe " + data.U]["InvQty"]);

      // another range: the stock is still there, nothing bought nor sold
      var empty = JObject.Parse(Get($"admin/api/report/buy-inv-sell?{ReportData.EmptyRange}&group1=Brand&group2=Product"))["Groups"]
        .Where(g => ((string)g["SubGroup"]).EndsWith(data.U)).ToList();
      // Outside the range the stock still shows for all three products, but with no buy or sell
      // fields (null).
      Assert.Equal(3, empty.Count);
      Assert.All(empty, g => { Assert.Null(g["BuyQty"]); Assert.Null(g["SellQty"]); });
    }

    [Fact]
    public void AdjustmentReportGroupsTheLossesByReasonAndNothingInAnEmptyRange()
    {
      // The loss is grouped under its reason; the filter keeps the first store, where it was made.
      var item = JObject.Parse(Get($"admin/api/report/adjustment?{data.Range}&Stores={data.Store1}"))["Items"].Single(i => (string)i["Group"] == "Casse " + data.U);
      // One adjustment of 2 chairs: cost 2 × 4 = 8, price 2 × 10 = 20.
      Assert.Equal((1, 2m, 8m, 20m), ((int)item["Nb"], (decimal)item["Qty"], (decimal)item["Cost"], (decimal)item["Price"]));
      Assert.Empty(JObject.Parse(Get("admin/api/report/adjustment?" + ReportData.EmptyRange))["Items"]);
    }

    [Fact]
    public void ProductNotSoldListsOnlyTheStockThatDidNotSell()
    {
      // Of the three products only the lamp never sold.
      var mine = JArray.Parse(Get("admin/api/report/product-not-sold")).Where(p => ((string)p["Title"]).EndsWith(data.U)).ToList();
      // The lamp's stock is 5 and its unit cost 3, as imported.
      Assert.Equal(("Lampe " + data.U, 5m, 3m), ((string)mine.Single()["Title"], (decimal)mine.Single()["Inv"], (decimal)mine.Single()["Cost"]));
      // The second store stocked only chairs, and it sold one, so none of these products shows
      // there.
      Assert.DoesNotContain(JArray.Parse(Get("admin/api/report/product-not-sold?IdStore=" + data.Store2)), p => ((string)p["Title"]).EndsWith(data.U));
    }

    [Fact]
    public void InventoryReportValuesTheStockOfEachStoreByBrand()
    {
      // Stores lists the store names; each brand's Stores array gives one entry per name in the
      // same order, hence IndexOf.
      var report = JObject.Parse(Get("admin/api/inventory/report?group1=Brand"));
      var stores = report["Stores"].Values<string>().ToList();
      var brand = report["Presentations"].Single(p => (string)p["Title"] == "Marque " + data.U)["Stores"];
      var north = brand[stores.IndexOf(data.Store1Name)];
      // First store: 15 chairs + 8 tables = 23 items; cost 15 × 4 + 8 × 10 = 140; sale 15 × 10 + 8
      // × 25 = 350. The lamp has no brand and is not counted here.
      Assert.Equal((23m, 140m, 350m), ((decimal)north["NbItems"], (decimal)north["Cost"], (decimal)north["Sale"]));
      var south = brand[stores.IndexOf(data.Store2Name)];
      // Second store: 7 chairs, cost 7 × 4 = 28, sale 7 × 10 = 70.
      Assert.Equal((7m, 28m, 70m), ((decimal)south["NbItems"], (decimal)south["Cost"], (decimal)south["Sale"]));
    }

    [Fact]
    public void CustomerReportAndItsCsvGiveWhatEachCustomerBoughtAndNothingInAnEmptyRange()
    {
      // Purchases are summed over all stores in the range.
      var customers = JArray.Parse(Get("Api/Customers?" + data.Range)).Where(c => ((string)c["Name"]).EndsWith(data.U))
        .Select(c => ((string)c["Name"], (decimal)c["AmountPurchase"], (int)c["NumberInvoices"])).OrderBy(c => c.Item1);
      // Alice: 30 + 10 = 40 over two invoices; Bob: 45 in one.
      Assert.Equal(new[] { ("Alice " + data.U, 40m, 2), ("Bob " + data.U, 45m, 1) }, customers);
      // every customer is listed, without purchases in an empty range; a minimum amount leaves them out
      Assert.All(JArray.Parse(Get("Api/Customers?" + ReportData.EmptyRange)).Where(c => ((string)c["Name"]).EndsWith(data.U)),
        c => Assert.Null(c["AmountPurchase"]));
      // With minAmount=1, customers who bought nothing in the range are dropped.
      Assert.DoesNotContain(JArray.Parse(Get("Api/Customers?minAmount=1&" + ReportData.EmptyRange)), c => ((string)c["Name"]).EndsWith(data.U));
      // minAmount=41 keeps Bob (45) and drops Alice (40).
      Assert.Equal(new[] { "Bob " + data.U },
        JArray.Parse(Get($"Api/Customers?minAmount=41&{data.Range}")).Select(c => (string)c["Name"]).Where(n => n.EndsWith(data.U)));

      // The CSV is decoded as UTF-16 little-endian (Encoding.Unicode); lines are split on \n and a
      // trailing \r is removed.
      var csv = Encoding.Unicode.GetString(Download("admin/api/customers/download?" + data.Range, out var type)).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
      Assert.Equal("text/csv", type);
      // amounts with a decimal point, whatever the language (the separator is a comma)
      var alice = csv.IndexOf($"Alice {data.U},,,,,40.00");
      // Must be found and not be the first line, which the test takes to be a header; on failure
      // the whole file is shown.
      Assert.True(alice > 0, string.Join("\n", csv));
      // The line after a customer lists each product bought: 4 chairs (3 + 1) at 10 for 40, titled
      // brand " - " title.
      Assert.Equal($",4.0000,Marque {data.U} - Chaise {data.U},10.00,40.00", csv[alice + 1]);
      Assert.Contains($"\"Roy, {data.U} Marie\",,,,,0.00", csv); // a comma in a name stays in its column
      // Outside the range Alice is still listed with an amount of 0 and no product lines.
      var empty = Encoding.Unicode.GetString(Download("admin/api/customers/download?" + ReportData.EmptyRange, out _));
      Assert.Contains($"Alice {data.U},,,,,0", empty);
      Assert.DoesNotContain("Chaise " + data.U, empty);
      // With a minimum amount and no purchases in the range, none of these customers appears at
      // all.
      Assert.DoesNotContain(data.U, Encoding.Unicode.GetString(Download("admin/api/customers/download?minAmount=1&" + ReportData.EmptyRange, out _)));
    }

    [Fact]
    public void CustomerReportFilteredByAProductListsOnlyTheCustomersWhoBoughtIt()
    {
      // The product can be given either by its id or by its SKU; both must keep only Bob, the one
      // who bought tables.
      foreach (var filter in new[] { "idProduct=" + data.Table, "product=TA" + data.U })
        Assert.Equal(new[] { "Bob " + data.U },
          JArray.Parse(Get($"Api/Customers?{filter}&{data.Range}")).Select(c => (string)c["Name"]).Where(n => n.EndsWith(data.U)));
    }

    [Fact]
    public void CustomersSummaryCountsCustomersAndSalesPerStoreAndNothingInAnEmptyRange()
    {
      // Keyed by store id; the empty range must give no store entry at all.
      var perStore = JObject.Parse(Get("admin/api/customers/summary?" + data.Range))["PerStores"].ToDictionary(s => (int)s["IdStore"]);
      // First store: 2 sales for 30 + 45 = 75.
      Assert.Equal((1, 2, 75m), ((int)perStore[data.Store1]["NbCustomers"], (int)perStore[data.Store1]["NbSales"], (decimal)perStore[data.Store1]["TotalSales"]));
      Assert.Equal((1, 1, 10m), ((int)perStore[data.Store2]["NbCustomers"], (int)perStore[data.Store2]["NbSales"], (decimal)perStore[data.Store2]["TotalSales"]));
      Assert.Empty(JObject.Parse(Get("admin/api/customers/summary?" + ReportData.EmptyRange))["PerStores"]);
    }

    [Fact]
    public void BirthdayListsTheCustomersBornInTheMonth()
    {
      // filter is a month number; Alice, born on 29 February, shows with the birthday "02-29".
      Assert.Contains(JArray.Parse(Get("admin/api/birthday?filter=2")), c => (string)c["Name"] == "Alice " + data.U && (string)c["Birthday"] == "02-29");
      Assert.DoesNotContain(JArray.Parse(Get("admin/api/birthday?filter=3")), c => ((string)c["Name"]).EndsWith(data.U));
      // Without a filter Bob, who has no birthday, is not listed.
      Assert.DoesNotContain(JArray.Parse(Get("admin/api/birthday")), c => (string)c["Name"] == "Bob " + data.U);
    }

    [Fact]
    public void CreditNotesGiveTheBalanceOfEachCustomerAndTheHistoryItsEntries()
    {
      // Bob's credit note of 15 comes from the -15 StoreCredit payment of his sale.
      var bob = JArray.Parse(Get("api/creditnotes")).Single(c => (int)c["IdCustomer"] == data.Bob);
      Assert.Equal((15m, "Bob " + data.U), ((decimal)bob["Balance"], (string)bob["CustomerName"]));
      // Alice's sales were paid in cash only, so she has no credit note.
      Assert.DoesNotContain(JArray.Parse(Get("api/creditnotes")), c => (int)c["IdCustomer"] == data.Alice);
      // Bob has exactly one history entry, linked to the transaction the balance names as its
      // last.
      var entry = JArray.Parse(Get("api/CreditNotesHistory?idCustomer=" + data.Bob)).Single();
      Assert.Equal((15m, "/transaction?id=" + (int)bob["LastTransaction"]), ((decimal)entry["Amount"], (string)entry["WebUrl"]));
      // The sale is dated Day2, yet the entry is found in a range starting today.
      Assert.Contains(JArray.Parse(Get($"api/CreditNotesHistory?from={DateTime.Today:yyyy-MM-dd}")), c => (int)c["IdCustomer"] == data.Bob);
      Assert.DoesNotContain(JArray.Parse(Get("api/CreditNotesHistory?" + ReportData.EmptyRange)), c => (int)c["IdCustomer"] == data.Bob);
    }

    [Fact]
    public void GiftCardsListTheCardSoldWithItsBalance()
    {
      // The card activated with Bob's sale keeps its full 50 and names him as the customer.
      var card = JArray.Parse(Get("admin/api/giftcards")).Single(c => (string)c["Number"] == "GC" + data.U);
      Assert.Equal((50m, "Bob " + data.U), ((decimal)card["Balance"], (string)card["CustomerName"]));
    }

    [Fact]
    public void SecurityDepositsAndReservationDetailsShowTheReservation()
    {
      // The reservation saved by the script with a deposit of 20.
      var deposit = JArray.Parse(Get("api/securitydeposits")).Single(d => (int)d["IdCustomer"] == data.Alice);
      Assert.Equal(20m, (decimal)deposit["SecurityDepositAmount"]);
      Assert.InRange((decimal)deposit["ReservationAmount"], 50m, 60m); // 2 x 25 and the taxes of the day
      // Rows are arrays; columns 0, 3, 4 and 5 give the order, the customer, the 2 tables reserved
      // and 8, the first store's table stock (10 restocked − 2 sold).
      var row = JObject.Parse(Get("admin/api/reservations/details?idProduct=" + data.Table))["aaData"].Single();
      Assert.Equal((data.Order, "Alice " + data.U, 2m, 8m), ((int)row[0], (string)row[3], (decimal)row[4], (decimal)row[5]));
      Assert.Contains(JObject.Parse(Get("admin/api/reservations/details"))["aaData"], r => (int)r[0] == data.Order);
      // The lamp was never reserved, so filtering on it leaves no row.
      Assert.Empty(JObject.Parse(Get("admin/api/reservations/details?idProduct=" + data.Lamp))["aaData"]);
    }

    [Fact]
    public void ADepositGivenBackAtTheTillIsCountedOnceWhenTheSaleIsReadAgain()
    {
      // a sale of today (out of the reported days) of 50: 20 paid by the deposit given back (its line), 30 in cash
      var commit = Guid.NewGuid();
      // The IdCommit lets the saved order be found again; no date is given. The sale is 50 paid by
      // 30 in cash and by a -20 line with the code "DepotSecurite", and it records a deposit used
      // of 20.
      data.Drop(new { IdCommit = commit, IdStore = data.Store1, TypeInt = 1, Total = 50m, Ext = new { SecurityDepositUsed = 20m },
        Lines = new[] { new { IdProduct = 0, ProductCode = (string)null, Qty = 1m, UnitPrice = 50m, TaxCode = "S" },
          new { IdProduct = 0, ProductCode = "DepotSecurite", Qty = 1m, UnitPrice = -20m, TaxCode = "S" } },
        Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 30m } } });
      // First column of the single row found for this commit.
      var id = data.Program.Query("select Id from [order] where IdCommit = @c", ("@c", commit)).Single()[0];
      // The transaction is read back by the program's own classes and its deposit used is printed
      // as an int.
      var output = data.Program.RunOnProgramClasses($"Console.WriteLine(\"used=\" + (int)Pos.Shared.Transaction.Select({id}).Ext.SecurityDepositUsed);", true);
      // 20, not 40: the deposit line of the sale does not add to the recorded 20 when the sale is
      // read again.
      Assert.True(output.Contains("used=20\n"), output);
    }

    [Fact]
    public void WishlistListShowsWhatTheCustomerAdded()
    {
      // Alice added only the chair, through the shopper client in the constructor.
      Assert.Equal(new[] { data.Chair }, JArray.Parse(Get("admin/api/wishlist/list")).Where(w => (int)w["IdCustomer"] == data.Alice).Select(w => (int)w["IdProduct"]));
    }

    [Fact]
    public void CashierCountListGivesTheCountsOfThePeriodAndNothingInAnEmptyRange()
    {
      // The count was saved when the data was built, so a range starting today finds it.
      var count = JArray.Parse(Get($"admin/api/cashier-count-list?from={DateTime.Today:yyyy-MM-dd}")).Single(c => (string)c["Name"] == "Caisse " + data.U);
      // It keeps the store and the deposit of 123.45 the script gave it.
      Assert.Equal((data.Store2, 123.45m), ((int)count["IdStore"], (decimal)count["Depot"]));
      Assert.DoesNotContain(JArray.Parse(Get("admin/api/cashier-count-list?" + ReportData.EmptyRange)), c => (string)c["Name"] == "Caisse " + data.U);
    }

    [Theory]
    [InlineData("flux", "Chaise")]
    [InlineData("api/facebook-commerce?lang=en", "Chair")]
    public void ProductFeedHasTheExportedProductWithItsPriceStockAndBrand(string path, string title)
    {
      // Both feeds are RSS in the Google merchant namespace; the items are found without a
      // namespace and their fields with it.
      var feed = System.Xml.Linq.XDocument.Parse(Get(path));
      System.Xml.Linq.XNamespace g = "http://base.google.com/ns/1.0";
      var items = feed.Descendants("item").ToList();
      // The chair is the only product with a picture, from the Images column of the import.
      var chair = items.Single(i => (string)i.Element(g + "id") == data.Chair.ToString());
      Assert.Equal(title + " " + data.U, (string)chair.Element(g + "title"));
      // Price 10 in the feed's own format: two decimals, two spaces, then CAD.
      Assert.Equal("10.00  CAD", (string)chair.Element(g + "price"));
      // 22 is the chair's stock over both stores.
      Assert.Equal("22", (string)chair.Element(g + "inventory"));
      Assert.Equal("in stock", (string)chair.Element(g + "availability"));
      Assert.Equal("Marque " + data.U, (string)chair.Element(g + "brand"));
      // the table has no picture: not shown online, not in the feed
      Assert.DoesNotContain(items, i => (string)i.Element(g + "id") == data.Table.ToString());
    }

    [Fact]
    public void EcommercePublicGivesTheExportedProductsAndTheirCategoriesWithoutASession()
    {
      // The shop's products with their prices and titles, and their categories.
      var shop = JObject.Parse(Get("api/ecommerce/public"));
      var chair = shop["Products"].Single(p => (int)p["Id"] == data.Chair);
      Assert.Equal((10m, "Chaise " + data.U), ((decimal)chair["Price"], (string)chair["Title"]));
      // The category comes from FC_Category_1 of the chair's CSV row.
      Assert.Contains(shop["Categories"], c => (string)c["Title"] == "Meubles " + data.U);
    }

    [Fact]
    public void ASaleSavedLaterForADayAlreadyReportedShowsInTheDailySales()
    {
      // A new store has no sale yet, so the only sale it can show in the daily sales is the one
      // dropped below.
      var (store, _) = data.NewStore("Est " + data.U);
      // Three days ago: after the days already in the report, and before yesterday, where the
      // report ends.
      var day = DateTime.Today.AddDays(-3);
      // The report is read before the drop, so its days are already computed when the new sale
      // arrives.
      var before = JArray.Parse(Get("admin/api/sales-by-day"));
      Assert.Contains(before, s => (int)s["IdStore"] == data.Store1);
      Assert.DoesNotContain(before, s => (int)s["IdStore"] == store);
      // a fee line: no product, no stock moved
      data.Drop(new { IdStore = store, TypeInt = 1, DateCreated = day.AddHours(16), Total = 12m,
        Lines = new[] { new { IdProduct = 0, Desc = "Frais", Qty = 1m, UnitPrice = 12m, TaxCode = "S" } },
        Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 12m } } });
      // The new store must now show exactly one day: the fee of 12 on that day.
      var sales = JArray.Parse(Get("admin/api/sales-by-day")).Single(s => (int)s["IdStore"] == store)["Sales"].Single();
      Assert.Equal((day, 1, 12m), ((DateTime)sales["Date"], (int)sales["NbSales"], (decimal)sales["TotalSales"]));
    }

    [Fact]
    public void ADropFileThatDoesNotParseLeavesTheNextFilesToBeImported()
    {
      // the folder is read in the file system's order: the file that does not parse gets the name listed first
      var probe = Directory.CreateDirectory(Path.Combine(data.Program.RunDir, "probe" + data.U));
      // Two empty files in a folder of their own show which name the file system lists first.
      foreach (var name in new[] { "a", "b" }) File.WriteAllText(Path.Combine(probe.FullName, name + data.U + ".json"), "");
      var files = probe.EnumerateFiles().Select(f => f.FullName).ToList();
      var commit = Guid.NewGuid();
      // The first-listed name gets JSON that does not parse, the second a valid sale of 12.
      File.WriteAllText(files[0], "{");
      File.WriteAllText(files[1], JToken.FromObject(new { IdCommit = commit, IdStore = data.Store1, TypeInt = 1, Total = 12m,
        Lines = new[] { new { IdProduct = 0, Desc = "Frais", Qty = 1m, UnitPrice = 12m, TaxCode = "S" } },
        Payment = new { Amounts = new Dictionary<string, decimal> { ["Cash"] = 12m } } }).ToString());
      var folder = Path.Combine(data.Program.RunDir, "app", "App_Data", "Transactions", "drop");
      // Their names in the drop folder.
      var (bad, sale) = (Path.Combine(folder, Path.GetFileName(files[0])), Path.Combine(folder, Path.GetFileName(files[1])));
      try
      {
        // The bad file goes in first, so the import meets it before the sale.
        File.Move(files[0], bad);
        File.Move(files[1], sale);
        // Waits up to 30 s for the sale file to be taken.
        for (int i = 0; i < 300 && File.Exists(sale); i++)
          Thread.Sleep(100);
        // Exactly one order carries the sale's commit, so the bad file did not stop the import.
        Assert.Single(data.Program.Query("select Id from [order] where IdCommit = @c", ("@c", commit)));
      }
      finally
      {
        // Removes whatever is left in the drop folder (File.Delete does not throw for a missing
        // file) and the probe folder.
        File.Delete(bad);
        File.Delete(sale);
        probe.Delete(true);
      }
    }

    [Fact]
    public void ReportsNeedAnEmployeeWithTheirPermission()
    {
      // A client with no session gets EmployeeNotConnected from each report.
      var anonymous = data.Program.NewClient();
      foreach (var path in new[] { "admin/api/sales-by-day", "admin/api/report/adjustment", "admin/api/customers/summary", "admin/api/giftcards" })
        Assert.Equal("EmployeeNotConnected", (string)JObject.Parse(ReportData.Call(anonymous.GetAsync(path)))["ErrorMessageCode"]);
      var clerk = "clerk" + data.U;
      // An employee with only the PointOfSale role is connected but may not read these reports.
      var client = data.Program.NewEmployeeClient(clerk, "pw-" + clerk, "PointOfSale").Result;
      foreach (var path in new[] { "admin/api/sales-by-day", "admin/api/download-report-sales-by-day", "admin/api/giftcards", "admin/api/report/product-not-sold" })
      {
        var response = client.GetAsync(path).Result;
        // Each path must fail with a status other than 200 and the code PermissionDenied.
        Assert.NotEqual(200, (int)response.StatusCode);
        Assert.Equal("PermissionDenied", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["ErrorMessageCode"]);
      }
    }

    /// <summary>
    /// The body of an admin GET, whatever its status.
    /// </summary>
    string Get(string path) => ReportData.Call(data.Admin.GetAsync(path));

    /// <summary>
    /// Fails unless the status is 200; gives the content type without parameters, or null if there
    /// is none, and the body as bytes.
    /// </summary>
    byte[] Download(string path, out string contentType)
    {
      var response = data.Admin.GetAsync(path).Result;
      Assert.Equal(200, (int)response.StatusCode);
      contentType = response.Content.Headers.ContentType?.MediaType;
      return response.Content.ReadAsByteArrayAsync().Result;
    }
  }
}
