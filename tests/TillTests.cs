using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pos.Shared;
using Pos.Shared.Rpc;
using WebSocketSharp;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>
  /// The store tills: a websocket client on "/" in the role of a till, the other websockets, and the /rpc/ calls over
  /// HTTP, on data made through the program (imports, the transactions the tills drop, the admin API).
  /// </summary>
  [Collection("program")]
  public class TillTests
  {
    readonly ProgramFixture program;
    public TillTests(ProgramFixture program) { this.program = program; }

    /// <summary>
    /// seeded from the clock so that names differ from one run to the next. This Unique hides the
    /// one in TestHelpers, because a member of the class is found before a using static import.
    /// </summary>
    static int _unique = Environment.TickCount & 0xFFFF;
    static string Unique(string prefix) => prefix + Interlocked.Increment(ref _unique) + Guid.NewGuid().ToString("N").Substring(0, 6);
    /// <summary>
    /// the multiplication and the modulo come before the addition, giving 100000 to 899999; a
    /// counter of 1000 gives 107000. Used where an id must not clash with existing rows: till
    /// numbers, groups, stores.
    /// </summary>
    static int UniqueNumber() => 100000 + Interlocked.Increment(ref _unique) * 7 % 800000;

    /// <summary>A till on the websocket "/": every message is one protobuf Update.</summary>
    internal sealed class Till : IDisposable
    {
      readonly WebSocket _ws;
      readonly List<Update> _received = new List<Update>();
      long _idRequest;

      public Till(int port)
      {
        _ws = new WebSocket($"ws://127.0.0.1:{port}/");
        // runs on the socket's own thread; text frames are dropped. Updates stay in the list after
        // they are matched, so a wait also finds what arrived before it started.
        _ws.OnMessage += (s, e) =>
        {
          if (!e.IsBinary) return;
          lock (_received) { _received.Add(Update.Deserialize(e.RawData)); Monitor.PulseAll(_received); }
        };
        _ws.Connect();
        Assert.Equal(WebSocketState.Open, _ws.ReadyState);
      }

      public Update Request(ObjectType type, object message)
      {
        // ids start at 1, so an answer is never mistaken for a broadcast, which carries IdRequest
        // 0.
        var request = new Update { ObjectType = type, IdRequest = Interlocked.Increment(ref _idRequest) };
        request.SetResult(message);
        _ws.Send(request.Serialized());
        var answer = WaitFor(u => u.IdRequest == request.IdRequest);
        Assert.NotNull(answer);
        return answer;
      }

      /// <summary>
      /// returns null on timeout rather than throwing, because some tests assert that nothing came.
      /// </summary>
      public Update WaitFor(Func<Update, bool> match, int seconds = 30)
      {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_received)
        {
          while (true)
          {
            var found = _received.FirstOrDefault(match);
            var left = deadline - DateTime.UtcNow;
            if (found != null || left <= TimeSpan.Zero) return found;
            // Wait gives up the lock until a pulse or until the time left runs out; the loop
            // checks again because a pulse may bring an update that does not match.
            Monitor.Wait(_received, left);
          }
        }
      }

      /// <summary>
      /// a copy taken under the lock, so it can be enumerated while updates keep arriving.
      /// </summary>
      public List<Update> Received { get { lock (_received) return _received.ToList(); } }

      /// <summary>Identifies the till, then logs in with an employee's till password; gives the authentication's answer.</summary>
      public Update LogIn(string password)
      {
        // each till identifies itself with a hash of its own before it authenticates.
        Assert.Null(Request(ObjectType.PosIdentification, new Identification { Version = "1.0", ComputerMachineName = "TILL", ComputerUsername = "till", ComputerHash = Unique("hash") }).Error);
        var authentication = Request(ObjectType.PosAuthentication, new Authentication { Password = password });
        Assert.Null(authentication.Error);
        return authentication;
      }

      public void Dispose() => _ws.Close();
    }

    /// <summary>
    /// static because xUnit makes a new instance for each test; the admin is made once per run.
    /// </summary>
    static (string username, string password) _admin;
    static readonly SemaphoreSlim AdminLock = new SemaphoreSlim(1);

    /// <summary>The back office: the first employee made as the README says (every right), logged in on its own client.</summary>
    async Task<HttpClient> Admin()
    {
      await AdminLock.WaitAsync();
      try
      {
        if (_admin.username == null)
        {
          _admin = (Unique("admin"), Unique("pw"));
          program.CreateEmployee(_admin.username, _admin.password);
        }
      }
      finally { AdminLock.Release(); }
      // outside the lock; every call logs in on a new client.
      return await program.LoggedInClient(_admin.username, _admin.password);
    }

    /// <summary>
    /// one catcher for every test; messages are told apart by their recipient.
    /// </summary>
    static readonly SmtpCatcher Mail = new SmtpCatcher();

    /// <summary>The back office, with the site's e-mails sent to the catcher from the shop's address.</summary>
    async Task<HttpClient> AdminWithMail()
    {
      var admin = await Admin();
      await SetSetting(admin, "_SMTP", new { Server = "127.0.0.1", Port = Mail.Port });
      await SetSetting(admin, "Email", "boutique@example.test");
      return admin;
    }

    /// <summary>An employee made in the back office (admin/employe/create); returns its id.</summary>
    async Task<int> NewEmployee(string username, string password, Permission permissions)
    {
      var response = await (await Admin()).PostAsync("admin/employe/create",
        Json(new { Username = username, Password = password, Permissions = (int)permissions }));
      var text = await response.Content.ReadAsStringAsync();
      Assert.True(response.IsSuccessStatusCode, text);
      // the answer body is the bare id.
      return JToken.Parse(text).Value<int>();
    }

    /// <summary>A till that has identified itself and logged in with a new employee's till password.</summary>
    async Task<(Till till, Update authentication)> LoggedInTill()
    {
      var password = Unique("pin");
      await NewEmployee(Unique("cashier"), password, Permission.PointOfSale);
      var till = new Till(program.WebSocketPort);
      return (till, till.LogIn(password));
    }

    /// <summary>What a till reads of a product sent to it (the fields of Pos.Shared.Product it shows).</summary>
    [DataContract]
    public class TillProduct
    {
      /// <summary>
      /// the Order values are the protobuf field numbers of the product the till receives; other
      /// numbers would read other fields, or none.
      /// </summary>
      [DataMember(Order = 5)] public int Id;
      [DataMember(Order = 6)] public string Code;
      [DataMember(Order = 8)] public string TitleFr;
      [DataMember(Order = 80)] public Dictionary<int, HashSet<ushort>> AttributeValues;

      /// <summary>
      /// null for any other update, so the matches can use ?. on it.
      /// </summary>
      public static TillProduct From(Update update) => update.ObjectType == ObjectType.Product && update.Data != null ? update.GetResult<TillProduct>() : null;
    }

    /// <summary>Products made by the LightSpeed import, one per line (the lines of one model share its title); returns
    /// their codes.</summary>
    async Task<string[]> ImportProducts(string title, params (string attribute, string value)[] variants)
    {
      var csv = new StringBuilder("Internal_ID;Internal_Variant_ID;Visible;FC_Title_Long;US_Title_Long;US_Variant;FC_Variant;Price;Price_Cost;Stock_Track;Stock_Level;SKU\n");
      var codes = new List<string>();
      // no variants still gives one line, with empty variant columns.
      foreach (var (attribute, value) in variants.Length == 0 ? new (string, string)[] { (null, null) } : variants)
      {
        var variant = attribute == null ? "" : $"{attribute}:{value}";
        codes.Add(Unique("SKU"));
        // Internal_ID is the title, which joins the lines of one model. Each line has its own
        // variant id and SKU, and the SKU becomes the product code.
        csv.Append($"{title};{Unique("v")};Y;{title};{title};{variant};{variant};10.00;4;Y;5;{codes.Last()}\n");
      }
      var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(csv.ToString())), "file", "products.csv" } };
      var response = await program.Http.PostAsync("admin/import/lightspeed/product/upload", form);
      var json = await response.Content.ReadAsStringAsync();
      Assert.True(response.IsSuccessStatusCode, json);
      // one product must be created per line, or some of the returned codes would not exist.
      Assert.Equal(codes.Count, (int)JObject.Parse(json)["Products"]["NbCreated"]);
      return codes.ToArray();
    }

    string AppData => Path.Combine(program.RunDir, "app", "App_Data");

    /// <summary>A sale as the tills drop it (Transactions/drop, read by the program), waited for until it is saved.</summary>
    void DropSale(object sale)
    {
      var drop = Path.Combine(AppData, "Transactions", "drop");
      var file = Path.Combine(drop, Guid.NewGuid().ToString("N") + ".json");
      // written under another name and then renamed, so the program never reads a half-written
      // sale.
      File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(sale));
      File.Move(file + ".tmp", file);
      var deadline = DateTime.UtcNow.AddSeconds(30);
      while (File.Exists(file) && DateTime.UtcNow < deadline) Thread.Sleep(100);
      Assert.False(File.Exists(file), "the dropped sale was not imported");
    }

    /// <summary>
    /// the total, the single line and the cash payment are all the same amount, and a gift card is
    /// activated for that amount too. DateCreated is now, which the summary tests' date ranges
    /// include.
    /// </summary>
    static object Sale(int idStore, int idPos, string cashier, decimal cash, int idProduct = 0, string giftCard = null, int idCustomer = 0) => new
    {
      IdStore = idStore, IdPOS = idPos, IdCustomer = idCustomer, TypeInt = (int)TransactionType.Sales, IdCommit = Guid.NewGuid(), DateCreated = DateTime.Now,
      Employee = cashier, CashierName = cashier, Total = cash,
      Lines = idProduct == 0 ? new object[0] : new object[] { new { IdProduct = idProduct, Qty = 1, UnitPrice = cash, Employee = cashier } },
      Payment = new
      {
        Amounts = new Dictionary<string, decimal> { ["Cash"] = cash },
        GiftToActivate = giftCard == null ? null : new[] { new { Number = giftCard, Amount = cash } }
      }
    };

    /// <summary>A /rpc/ call as a till makes it: RequestHeader in the HTTP header, JSON body.</summary>
    async Task<(HttpStatusCode status, JToken json)> Rpc(string path, object header, string body)
    {
      var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
      if (header != null) request.Headers.Add("RequestHeader", JsonConvert.SerializeObject(header));
      // a fresh client carries no back-office login, so the call rests on the header alone.
      var response = await program.NewClient().SendAsync(request);
      var text = await response.Content.ReadAsStringAsync();
      // every answer is parsed as JSON, errors included.
      return (response.StatusCode, JToken.Parse(text));
    }

    // ---- websocket "/" ----

    [Fact]
    public async Task TillLogsInAndReceivesTheProductsSavedThroughTheProgram()
    {
      var (till, authentication) = await LoggedInTill();
      using (till)
      {
        Assert.True(authentication.ObjectId > 0);
        var title = Unique("Tuque");
        var code = (await ImportProducts(title)).Single();
        // broadcasts carry IdRequest 0; the product sent after the login comes later in the
        // sequence than the authentication.
        var update = till.WaitFor(u => u.IdRequest == 0 && TillProduct.From(u)?.Code == code);
        Assert.NotNull(update);
        Assert.True(update.SequentialId > authentication.SequentialId);
      }
    }

    [Fact]
    public async Task TillMustIdentifyItselfWithTheTillPasswordOfAPointOfSaleEmployee()
    {
      var password = Unique("pin");
      await NewEmployee(Unique("clerk"), password, Permission.Report);
      using (var till = new Till(program.WebSocketPort))
      {
        // before authenticating, a sync is refused; so is a wrong password, and so is the right
        // one of an employee without PointOfSale.
        Assert.NotNull(till.Request(ObjectType.UpdateTableRequest, new SyncRequest { RequestFrom = 2 }).Error);
        Assert.NotNull(till.Request(ObjectType.PosAuthentication, new Authentication { Password = Unique("wrong") }).Error);
        Assert.NotNull(till.Request(ObjectType.PosAuthentication, new Authentication { Password = password }).Error);
        // a point-of-sale employee who was disabled
        var disabledPassword = Unique("pin");
        var idDisabled = await NewEmployee(Unique("former"), disabledPassword, Permission.PointOfSale);
        var disable = await (await Admin()).PostAsync("admin/employe/enable",
          Json(new { IdEmployee = idDisabled, IsEnable = false }));
        Assert.True(disable.IsSuccessStatusCode, await disable.Content.ReadAsStringAsync());
        Assert.NotNull(till.Request(ObjectType.PosAuthentication, new Authentication { Password = disabledPassword }).Error);
        // not logged in: no broadcast reaches it
        await ImportProducts(Unique("Mitaine"));
        Assert.Null(till.WaitFor(u => u.IdRequest == 0, 2));
      }
    }

    [Fact]
    public async Task SyncRequestSendsTheUpdatesTheTillMissed()
    {
      var (first, authentication) = await LoggedInTill();
      // where the first till stood when it left; both imports happen while no till of this test is
      // connected.
      var last = authentication.SequentialId;
      first.Dispose();
      var title = Unique("Foulard");
      var codes = (await ImportProducts(title)).Concat(await ImportProducts(title + "B")).ToList();

      using (var till = (await LoggedInTill()).till)
      {
        var answer = till.Request(ObjectType.UpdateTableRequest, new SyncRequest { RequestFrom = last, Reason = "reconnect" });
        Assert.Null(answer.Error);
        Assert.Equal(ObjectType.UpdateTableRequest, answer.ObjectType);
        // replayed updates count from `last` included. The answer gives their number in ObjectId
        // and the last one's position in SequentialId.
        var missed = till.Received.Where(u => u.IdRequest == 0 && u.SequentialId >= last).ToList();
        Assert.Equal(answer.ObjectId, missed.Count);
        Assert.Equal(missed.Max(u => u.SequentialId), answer.SequentialId);
        // a product can be sent more than once, hence Distinct.
        Assert.Equal(codes.OrderBy(c => c), missed.Select(TillProduct.From).Where(p => p != null && codes.Contains(p.Code)).Select(p => p.Code).Distinct().OrderBy(c => c));

        // from the very start nothing can be replayed: the till has to load everything again
        var full = till.Request(ObjectType.UpdateTableRequest, new SyncRequest { RequestFrom = 0 });
        Assert.Equal(ObjectType.UpdateMarker, full.ObjectType);
        Assert.True(full.SequentialId >= answer.SequentialId);
      }
    }

    [Fact]
    public async Task CreditSentByATillIsStored()
    {
      var idCustomer = UniqueNumber();
      using (var till = (await LoggedInTill()).till)
      {
        var answer = till.Request(ObjectType.Credit, new Credit { IdCustomer = idCustomer, Amount = 12.5m, Employee = "boss" });
        Assert.Null(answer.Error);
        // the answer's ObjectId is the customer's id.
        Assert.Equal(idCustomer, answer.ObjectId);
        // without an employee, the one logged in on the till
        Assert.Null(till.Request(ObjectType.Credit, new Credit { IdCustomer = idCustomer, Amount = -2m }).Error);
      }
      var rows = program.Query("select Amount, Employee from credit where IdCustomer = @p order by id", ("@p", idCustomer));
      Assert.Equal(2, rows.Count);
      Assert.Equal(12.5m, Convert.ToDecimal(rows[0][0]));
      Assert.Equal("boss", rows[0][1]);
      // the cashier made by LoggedInTill, whose name starts with "cashier".
      Assert.StartsWith("cashier", (string)rows[1][1]);
    }

    [Fact]
    public async Task SalesSummaryTotalsTheSalesMadeAtTheTills()
    {
      var idPos = UniqueNumber();
      DropSale(Sale(0, idPos, "anne", 30m));
      DropSale(Sale(0, idPos, "anne", 12.25m));
      // another till, so only 30 + 12.25 = 42.25 is counted, not the 99.
      DropSale(Sale(0, idPos + 1, "anne", 99m));
      using (var till = (await LoggedInTill()).till)
      {
        var answer = till.Request(ObjectType.SalesSummaryRequest,
          new SalesSummaryRequest { IdPos = new[] { idPos }, DateFrom = DateTime.Today.AddDays(-1), DateTo = DateTime.Today.AddDays(2) });
        Assert.Null(answer.Error);
        var summary = answer.GetResult<SalesSummary>();
        Assert.Equal(2, summary.NbSales);
        Assert.Equal(42.25m, summary.TotalCollected);
        Assert.Equal(42.25m, summary.Payments.Get(PaymentMethod.Cash));
      }
    }

    [Fact]
    public async Task SalesSummaryFilteredOnACustomerGroupCountsOnlyTheSalesOfItsCustomers()
    {
      var idGroup = UniqueNumber();
      var output = program.RunOnProgramClasses($"var c = new Pos.Shared.Customer {{ Email = \"{Unique("vip")}@example.test\", IdGroups = new HashSet<int> {{ {idGroup} }} }};\nc.Save();\nConsole.WriteLine(\"customer=\" + c.Id);", mustSucceed: true);
      var idPos = UniqueNumber();
      DropSale(Sale(0, idPos, "anne", 20m, idCustomer: int.Parse(Regex.Match(output, @"customer=(\d+)").Groups[1].Value)));
      // no customer, so outside the group; only the 20 $ sale counts.
      DropSale(Sale(0, idPos, "anne", 5m));
      using (var till = (await LoggedInTill()).till)
      {
        var summary = till.Request(ObjectType.SalesSummaryRequest, new SalesSummaryRequest {
          IdPos = new[] { idPos }, IdCustomerGroupFilter = idGroup, DateFrom = DateTime.Today.AddDays(-1), DateTo = DateTime.Today.AddDays(2) }).GetResult<SalesSummary>();
        Assert.Equal(1, summary.NbSales);
        Assert.Equal(20m, summary.TotalCollected);
      }
    }

    [Fact]
    public async Task AttributeValueMergeMovesTheProductsToTheKeptValue()
    {
      var attribute = Unique("Couleur");
      var title = Unique("Bas");
      var codes = await ImportProducts(title, (attribute, "Rouge"), (attribute, "Cramoisi"));
      var imported = DateTime.UtcNow;
      var attributes = JArray.Parse(await program.Http.GetStringAsync("admin/api/attrib/list"));
      var idAttribute = (int)attributes.Single(a => (string)a["Title"] == attribute)["Id"];
      var values = JArray.Parse(await program.Http.GetStringAsync("admin/api/attribvalues/list?id=" + idAttribute));
      var keep = (ushort)(int)values.Single(v => (string)v["Title"] == "Rouge")["Id"];
      var deleted = (ushort)(int)values.Single(v => (string)v["Title"] == "Cramoisi")["Id"];

      // the program keeps its list of every product 20 seconds (Product.FindAll): a merge sees the new ones after that
      Thread.Sleep(imported.AddSeconds(21) - DateTime.UtcNow);
      using (var till = (await LoggedInTill()).till)
      {
        var answer = till.Request(ObjectType.RpcMessage_AttributeValueMerge,
          new AttributeValueMerge { IdAttribute = idAttribute, AttributeValueKeep = keep, AttributeValueDeleted = deleted });
        Assert.Null(answer.Error);
        // codes[1] is the Cramoisi product; after the merge it is sent again with only the kept
        // value.
        var moved = till.WaitFor(u => u.IdRequest == 0 && TillProduct.From(u)?.Code == codes[1]);
        Assert.NotNull(moved);
        var product = TillProduct.From(moved);
        Assert.Equal(new[] { keep }, product.AttributeValues[idAttribute]);
      }
      values = JArray.Parse(await program.Http.GetStringAsync("admin/api/attribvalues/list?id=" + idAttribute));
      // the merged-away value no longer exists.
      Assert.Equal(new[] { "Rouge" }, values.Select(v => (string)v["Title"]));
    }

    // ---- the other websockets ----

    /// <summary>A text websocket of the program, its messages queued.</summary>
    sealed class TextSocket : IDisposable
    {
      readonly WebSocket _ws;
      readonly BlockingCollectionLite _messages = new BlockingCollectionLite();
      public TextSocket(int port, string path)
      {
        _ws = new WebSocket($"ws://127.0.0.1:{port}{path}");
        _ws.OnMessage += (s, e) => { if (e.IsText) _messages.Add(e.Data); };
        _ws.Connect();
        Assert.Equal(WebSocketState.Open, _ws.ReadyState);
      }
      public void Send(string text) => _ws.Send(text);
      public void Send(object message) => _ws.Send(JsonConvert.SerializeObject(message));
      public string Next(int seconds = 30) => _messages.Take(seconds);
      /// <summary>
      /// messages that do not match are consumed and lost.
      /// </summary>
      public JObject NextJson(Func<JObject, bool> match, int seconds = 30)
      {
        string text;
        while ((text = Next(seconds)) != null)
        {
          var json = JObject.Parse(text);
          if (match(json)) return json;
        }
        return null;
      }
      public void Dispose() => _ws.Close();
    }

    sealed class BlockingCollectionLite
    {
      readonly Queue<string> _queue = new Queue<string>();
      public void Add(string item) { lock (_queue) { _queue.Enqueue(item); Monitor.PulseAll(_queue); } }
      public string Take(int seconds)
      {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_queue)
          while (true)
          {
            if (_queue.Count > 0) return _queue.Dequeue();
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            Monitor.Wait(_queue, left);
          }
      }
    }

    [Fact]
    public void AdminSocketAnswersPingWithPong()
    {
      using (var ws = new TextSocket(program.WebSocketPort, "/ws"))
      {
        ws.Send("ping");
        Assert.Equal("pong", ws.Next());
      }
    }

    [Fact]
    public void CounterSocketSendsTheValueOfASubscribedCounter()
    {
      // the program has no page that makes a counter: it is saved with its class, and read when the program starts
      program.RunOnProgramClasses("new WebSite.Counter.CounterNbBulkItem { Title = \"Vrac\", HistoricalValue = 1000 }.Save();", mustSucceed: true);
      program.Restart();
      using (var ws = new TextSocket(program.WebSocketPort, "/counter"))
      {
        ws.Send(new { Subscribe = "WebSite.Counter.CounterNbBulkItem" });
        var counter = JObject.Parse(ws.Next());
        Assert.Equal("WebSite.Counter.CounterNbBulkItem", (string)counter["type"]);
        // historicalValue is the live value plus the saved HistoricalValue of 1000.
        Assert.Equal((decimal)counter["value"] + 1000, (decimal)counter["historicalValue"]);
        ws.Send(new { Subscribe = "Unknown" });
        // an unknown type gets no answer at all.
        Assert.Null(ws.Next(2));
      }
    }

    [Fact]
    public async Task InventoryModeSocketStartsAndEndsACount()
    {
      // an empty body makes a store with the program's defaults; its name is read back to find the
      // report.
      var store = JObject.Parse(await (await (await Admin()).PostAsync("admin/api/store/add", new StringContent(""))).Content.ReadAsStringAsync());
      var idStore = (int)store["Id"];
      // one inventory socket per store active when the program starts
      program.Restart();
      var path = "/websocket/inventory-mode/" + idStore;
      using (var ws = new TextSocket(program.WebSocketPort, path))
      {
        // the first message is the current state.
        Assert.False((bool)JObject.Parse(ws.Next())["Enable"]);
        ws.Send(new { Type = "StartInventory" });
        Assert.NotNull(ws.NextJson(m => (string)m["Type"] == "InitialSendingCompleted"));
        Assert.NotNull(ws.NextJson(m => (string)m["Type"] == "InventoryMode" && (bool)m["Enable"]));
        // a socket opened during the count is told at once that counting is on.
        using (var other = new TextSocket(program.WebSocketPort, path))
          Assert.True((bool)JObject.Parse(other.Next())["Enable"]);

        ws.Send(new { Type = "EndInventory", ResetZeroQuantity = false });
        Assert.NotNull(ws.NextJson(m => (string)m["Type"] == "InventoryMode" && !(bool)m["Enable"]));
      }
      // and its recount report
      var reports = Path.Combine(program.RunDir, "app", "reports", "inventory");
      var deadline = DateTime.UtcNow.AddSeconds(20);
      // the report may be written some time after the count ends, so the directory is polled for
      // up to 20 s for "<store name> - *.xlsx".
      while (!(Directory.Exists(reports) && Directory.GetFiles(reports, (string)store["Name"] + " - *.xlsx").Any()) && DateTime.UtcNow < deadline)
        Thread.Sleep(200);
      Assert.Single(Directory.GetFiles(reports, (string)store["Name"] + " - *.xlsx"));
    }

    // ---- /rpc/ over HTTP ----

    static object Header(string password = null, string computer = "TILL-1", string fingerPrint = null, int idStore = 0) =>
      new { IdStore = idStore, IdPos = 1, Computer = computer, FingerPrint = fingerPrint ?? computer, Version = "1.0", EmployeePassword = password };

    async Task<string> EmployeeWith(Permission permissions)
    {
      var password = Unique("pin");
      await NewEmployee(Unique("emp"), password, permissions);
      return password;
    }

    [Fact]
    public async Task ComputerLoginRegistersTheComputerAndRefusesAnUnknownOneWhenInstallationsMustBeAuthorized()
    {
      var name = Unique("PC");
      // computer-login is the one call made without a header.
      var (status, json) = await Rpc("rpc/computer-login", null, JsonConvert.SerializeObject(new { ComputerName = name, FingerPrint = name + "-fp", IdPos = 3, IdStore = 0, Version = "2.1" }));
      Assert.Equal(HttpStatusCode.OK, status);
      var row = program.Query("select ComputerName, IdPos, Version, LastIp from computers where FingerPrint = @f", ("@f", name + "-fp")).Single();
      // registered with its name, till number and version, and with the loopback address it called
      // from.
      Assert.Equal(new object[] { name, 3, "2.1", "127.0.0.1" }, row);

      var admin = await Admin();
      // the setting is shared by the whole run, so the finally sets it back for the other tests.
      Assert.True((await admin.GetAsync("admin/api/setting?key=_AuthorizedInstallation&value=true")).IsSuccessStatusCode);
      try
      {
        var unknown = Unique("PC");
        (status, json) = await Rpc("rpc/computer-login", null, JsonConvert.SerializeObject(new { ComputerName = unknown, FingerPrint = unknown + "-fp", Version = "2.1" }));
        Assert.Equal("ComputerNotAllowed", (string)json["ErrorMessageCode"]);
        // registered all the same, for someone to authorize it
        Assert.Single(program.Query("select id from computers where FingerPrint = @f", ("@f", unknown + "-fp")));
        // and its other calls are refused too
        var password = await EmployeeWith(Permission.PointOfSale);
        (status, json) = await Rpc("rpc/punch-in", Header(password, unknown, unknown + "-fp"), "true");
        Assert.Equal("ComputerNotAllowed", (string)json["ErrorMessageCode"]);
      }
      finally
      {
        Assert.True((await admin.GetAsync("admin/api/setting?key=_AuthorizedInstallation&value=false")).IsSuccessStatusCode);
      }
    }

    [Fact]
    public async Task ComputerLoggingInAgainUnderANewNameUpdatesItsRow()
    {
      var name = Unique("PC");
      foreach (var (computer, version) in new[] { (name, "2.1"), (name + "-new", "2.2") })
        Assert.Equal(HttpStatusCode.OK, (await Rpc("rpc/computer-login", null, JsonConvert.SerializeObject(new { ComputerName = computer, FingerPrint = name + "-fp", Version = version }))).status);
      // the fingerprint keys the row: a new name updates it, and Single shows there is no second
      // row.
      var row = program.Query("select ComputerName, Version from computers where FingerPrint = @f", ("@f", name + "-fp")).Single();
      Assert.Equal(new object[] { name + "-new", "2.2" }, row);
    }

    [Fact]
    public async Task PunchInAndOutRecordTheEmployeeOnItsComputers()
    {
      var password = await EmployeeWith(Permission.PointOfSale);
      var (_, online) = await Rpc("rpc/punch-in", Header(password, "TILL-A"), "true");
      var idEmployee = (int)online["IdEmployee"];
      Assert.True(idEmployee > 0);
      (_, online) = await Rpc("rpc/punch-in", Header(password, "TILL-B"), "true");
      // in the order the punch-ins were made.
      Assert.Equal(new[] { "TILL-A", "TILL-B" }, online["Computers"].Values<string>());

      var punchOut = JsonConvert.SerializeObject(new { IdEmployee = idEmployee, IsAllComputers = false });
      // true when the employee was punched in on that computer, false the second time.
      Assert.True((bool)(await Rpc("rpc/punch-out", Header(password, "TILL-A"), punchOut)).json);
      Assert.False((bool)(await Rpc("rpc/punch-out", Header(password, "TILL-A"), punchOut)).json);
      Assert.True((bool)(await Rpc("rpc/punch-out", Header(password, "TILL-B"), punchOut)).json);
      Assert.False((bool)(await Rpc("rpc/punch-out", Header(password, "TILL-B"), punchOut)).json);

      // no employee, or a store that does not exist: refused
      Assert.Equal(HttpStatusCode.InternalServerError, (await Rpc("rpc/punch-in", Header(Unique("nobody"), "TILL-A"), "true")).status);
      Assert.Equal("StoreInvalid", (string)(await Rpc("rpc/punch-in", Header(password, "TILL-A", idStore: 99999999), "true")).json["ErrorMessageCode"]);
    }

    [Fact]
    public async Task CashierCountAnswersTheLastCountAndTheSalesSince()
    {
      var idStore = UniqueNumber();
      var cashier = Unique("marie");
      // a count as a till saves it (its CashierCounts class)
      program.RunOnProgramClasses($"new Pos.Shared.CashierCounts {{ IdStore = {idStore}, IdPos = 1, Name = \"{cashier}\", Employe = \"{cashier}\", Note = \"fin de journee\" }}.Save();", mustSucceed: true);
      // more than a second between the count and the sale, so the sale comes after the count even
      // at whole-second precision.
      Thread.Sleep(1100);
      DropSale(Sale(idStore, 1, cashier, 15m));
      // another cashier's sale is left out.
      DropSale(Sale(idStore, 1, "someone else", 7m));
      var password = await EmployeeWith(Permission.PointOfSale);
      var (status, json) = await Rpc("rpc/cashier-count", Header(password), JsonConvert.SerializeObject(new { IdStore = idStore, CashierName = cashier }));
      Assert.Equal(HttpStatusCode.OK, status);
      Assert.Equal("fin de journee", (string)json["LastCashierCount"]["Note"]);
      var sale = Assert.Single(json["Transactions"]);
      Assert.Equal(cashier, (string)sale["CashierName"]);
    }

    [Fact]
    public async Task GiftCardListingListsTheCardsSoldAndNeedsItsPermission()
    {
      var number = Unique("GC");
      DropSale(Sale(0, UniqueNumber(), "luc", 25m, giftCard: number));
      // EjournalList gives the right to this list; PointOfSale alone does not.
      var (status, json) = await Rpc("rpc/GiftCardListing", Header(await EmployeeWith(Permission.EjournalList)), "{}");
      Assert.Equal(HttpStatusCode.OK, status);
      var card = json["Cards"].Single(c => (string)c["Number"] == number);
      Assert.Equal(25m, (decimal)card["Balance"]);

      (status, json) = await Rpc("rpc/GiftCardListing", Header(await EmployeeWith(Permission.PointOfSale)), "{}");
      Assert.Equal("PermissionDenied", (string)json["ErrorMessageCode"]);

      // without a till's header, the employee logged in to the back office
      var fromBackOffice = await (await Admin()).PostAsync("rpc/GiftCardListing", new StringContent("{}"));
      Assert.Contains(number, await fromBackOffice.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task InventoryHistoryAnswersProtobuf()
    {
      var code = (await ImportProducts(Unique("Gant"))).Single();
      var idProduct = Convert.ToInt32(program.Query("select id from products where code = @c", ("@c", code)).Single()[0]);
      DropSale(Sale(0, UniqueNumber(), "luc", 10m, idProduct));
      // an empty body; the answer is protobuf, not JSON.
      var response = await program.NewClient().PostAsync("rpc/inventory-history", new ByteArrayContent(new byte[0]));
      Assert.Equal("application/octet-stream", response.Content.Headers.ContentType.MediaType);
      var history = ProtoBuf.Serializer.Deserialize<InventoryHistory>(await response.Content.ReadAsStreamAsync());
      Assert.True(history._productHistory.ContainsKey(idProduct));
    }

    [Fact]
    public async Task TransactionDeleteMailsTheStoreAdminItsPageKeepsAJsonCopyAndNeedsItsPermission()
    {
      var manager = Unique("gerant") + "@example.test";
      var idStore = (int)(await PostJson(await AdminWithMail(), "admin/api/store/save", new { Name = Unique("Magasin"), EmailAdmin = manager }))["Id"];
      var title = Unique("Tuque");
      var code = (await ImportProducts(title)).Single();
      var idProduct = Convert.ToInt32(program.Query("select id from products where code = @c", ("@c", code)).Single()[0]);
      var idPos = UniqueNumber();
      DropSale(Sale(idStore, idPos, "luc", 8.5m, idProduct));
      // the unique till number finds the order of this sale.
      var id = Convert.ToInt32(program.Query("select id from [order] where IdPOS = @p", ("@p", idPos)).Single()[0]);
      var page = await Get(program.Http, "transaction?id=" + id);
      Assert.Contains("Transaction #" + id, page);
      Assert.Contains($"<td>1</td><td>{title}</td>", page);
      Assert.Contains("8,50 $", page);

      var (status, json) = await Rpc("rpc/transaction/delete", Header(await EmployeeWith(Permission.PointOfSale)), id.ToString());
      Assert.Equal("PermissionDenied", (string)json["ErrorMessageCode"]);
      // a refused delete leaves the order in place.
      Assert.Single(program.Query("select id from [order] where id = @i", ("@i", id)));

      (status, json) = await Rpc("rpc/transaction/delete", Header(await EmployeeWith(Permission.TransactionDelete)), id.ToString());
      Assert.True((bool)json["Success"], json.ToString());
      Assert.Empty(program.Query("select id from [order] where id = @i", ("@i", id)));
      // the JSON copy lies somewhere under DeletedTransactions, named with the id between " - "
      // separators.
      var copy = Directory.GetFiles(Path.Combine(AppData, "DeletedTransactions"), $"* - {id} - *.txt", SearchOption.AllDirectories).Single();
      Assert.Equal(8.5m, (decimal)JObject.Parse(File.ReadAllText(copy))["Total"]);
      // the store's admin gets the page of the transaction, taken before it was deleted
      var mail = await Mail.WaitFor(manager);
      Assert.NotNull(mail);
      Assert.Contains($"<td>1</td><td>{title}</td>", mail.Body);
    }

    [Fact]
    public async Task GiftCardSoldAtATillIsMailedToTheCustomerWithItsPdf()
    {
      var admin = await AdminWithMail();
      // communication 13 is the one the mail's address names below; the answer is the bare text
      // true.
      Assert.Equal("true", await (await admin.PostAsync("admin/api/communication/save", Json(new { Id = 13, Enable = true }))).Content.ReadAsStringAsync());
      await SetSetting(admin, "_GiftCardEmailIfSendInStore", "True");
      var email = Unique("cadeau") + "@example.test";
      program.CreateCustomerAndProduct(email, "Julie Cadeau", "pw");
      var idCustomer = Convert.ToInt32(program.Query("select id from customer where email = @e", ("@e", email)).Single()[0]);
      DropSale(Sale(0, UniqueNumber(), "luc", 25m, giftCard: Unique("GC"), idCustomer: idCustomer));

      var mail = await Mail.WaitFor(email);
      Assert.NotNull(mail);
      Assert.Equal("Carte cadeau virtuelle", mail.Subject);
      // the PDF maker's answer for the page's address (on a loopback address, the address itself)
      var pdf = Regex.Match(mail.Data, "content-type: application/pdf; name=\"Carte cadeau virtuelle.pdf\"\r\n(?:.+\r\n)*\r\n([A-Za-z0-9+/=\r\n]+)",
        RegexOptions.IgnoreCase);
      Assert.True(pdf.Success, mail.Data);
      Assert.StartsWith($"http://127.0.0.1:{program.Port}/fr/emails/?idCustomer={idCustomer}&idCommunication=13", Encoding.UTF8.GetString(Convert.FromBase64String(pdf.Groups[1].Value.Replace("\r\n", ""))));
    }
  }
}
