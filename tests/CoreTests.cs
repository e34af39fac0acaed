/*
 * Integration tests that drive the running program over HTTP and check its JSON answers: the shape
 * of errors and their codes, permission refusals, and data written through the store, sticker,
 * portfolio, setting and transport-schedule handlers, including after a restart. Each test gets
 * its clients from the shared ProgramFixture, either anonymous (program.Http, NewClient) or logged
 * in as a freshly created employee. Every request goes through Call, which sends a GET or a POST
 * depending on whether a body is given and parses any non-empty reply. Names carry a random suffix
 * so that tests sharing one database can pick out their own rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>The core: API answers and errors (ApiBase), and data kept through the handlers (stores, stickers,
  /// portfolios, settings, transport schedules), also across a restart.</summary>
  [Collection("program")]
  public class CoreTests
  {
    /// <summary>
    /// Injected by xUnit from the "program" collection, so every test class in that collection
    /// talks to the same started program and database.
    /// </summary>
    readonly ProgramFixture program;
    public CoreTests(ProgramFixture program) { this.program = program; }

    /// <summary>
    /// Static because xUnit builds a new instance of the class for every test; an instance field
    /// would log a new employee in for each test.
    /// </summary>
    static Task<HttpClient> admin;

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, so "Store" becomes something like
    /// "Store-1a2b3c4d" and rows from different tests and runs don't collide.
    /// </summary>
    static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>A client logged in as a new employee (every right unless permissions are given).</summary>
    Task<HttpClient> Login(string permissions = null)
    {
      // Each call creates a new employee, with a password derived from the user name, so no two
      // logins share a session or a set of rights.
      var user = Unique("core");
      return program.NewEmployeeClient(user, "pw-" + user, permissions);
    }

    /// <summary>
    /// Caches the task rather than the finished client, so later callers await the same login
    /// instead of creating another employee. It passes no permissions, so this employee has every
    /// right.
    /// </summary>
    Task<HttpClient> Admin() => admin ?? (admin = Login());

    /// <summary>
    /// Returns the status together with the parsed body, so a test can check a failure's status and
    /// its JSON fields from one call.
    /// </summary>
    static async Task<(HttpStatusCode Status, JToken Json)> Call(HttpClient client, string url, object body = null)
    {
      // A null body means GET; any other object is wrapped by Json and POSTed, so an endpoint that
      // needs a POST with no data must still be given some body.
      var response = body == null ? await client.GetAsync(url) : await client.PostAsync(url, Json(body));
      var text = await response.Content.ReadAsStringAsync();
      // An empty response body yields null instead of a parse error, which lets a test assert that
      // an answer was empty by checking it against null.
      return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
    }

    // ---- API answers and errors

    [Fact]
    public async Task GenericErrorAnswers400WithItsJson()
    {
      // The test-only handler answers 400 and puts its message in the Error field, the shape that
      // ApiBase uses for a generic error.
      var (status, json) = await Call(program.Http, "api/test/generic-error");
      Assert.Equal(HttpStatusCode.BadRequest, status);
      Assert.Equal("test error", (string)json["Error"]);
    }

    [Fact]
    public async Task ReverseDnsAnswersTheHostNameOfTheAddress()
    {
      // The loopback address should resolve on any machine, so the resolved host name is only
      // checked for being non-empty.
      var (status, json) = await Call(program.Http, "api/reverse-dns?ip=127.0.0.1");
      Assert.Equal(HttpStatusCode.OK, status);
      Assert.Equal("127.0.0.1", (string)json["Ip"]);
      Assert.False(string.IsNullOrEmpty((string)json["ReserverDns"]));
    }

    [Fact]
    public async Task HandlerThatThrowsAnswers500WithTheFailureAndLogsTheException()
    {
      // A unique value that isn't an address makes the handler throw, and also lets the test find
      // its own entry in a log file shared by every request of the run.
      var badIp = Unique("not-an-ip");
      var (status, json) = await Call(program.Http, "api/reverse-dns?ip=" + badIp);
      Assert.Equal(HttpStatusCode.InternalServerError, status);
      Assert.False((bool)json["Success"]);
      Assert.False(string.IsNullOrEmpty((string)json["Message"]));

      var log = File.ReadAllText(Path.Combine(program.RunDir, "app", "App_Data", "logs", "log.txt"));
      // The search is ordinal and locates this request's RawUrl line, which the handler writes
      // when it logs the failure.
      var at = log.IndexOf("RawUrl: /api/reverse-dns?ip=" + badIp, StringComparison.Ordinal);
      Assert.True(at >= 0, "the request is not in log.txt");
      // Only the text after the request line is searched, so the exception type and the throwing
      // method have to be logged after the URL.
      var entry = log.Substring(at);
      Assert.Contains("[System.FormatException]", entry);
      Assert.Contains("ApiReverseDns._ProcessRequest", entry);
    }

    [Fact]
    public async Task ConcurrentRequestsToOneHandlerEachGetTheirOwnAnswerAndLogLine()
    {
      // Twenty distinct addresses that no account uses, each with a unique prefix.
      var emails = Enumerable.Range(0, 20).Select(i => Unique("c" + i) + "@example.test").ToArray();
      // A fresh client per request, with every task started before any is awaited, makes the
      // requests overlap on the server. Task.WhenAll keeps the input order, so answer i has to
      // echo address i.
      var answers = await Task.WhenAll(emails.Select(e => Call(program.NewClient(), "Api/EmailInUse?email=" + e)));
      Assert.Equal(emails, answers.Select(a => (string)a.Json["Email"]));
      // and each request's own line in the handler's log
      var log = Directory.GetFiles(Path.Combine(program.RunDir, "app", "App_Data", "logs", "api"), "api-emailinuse*").SelectMany(File.ReadAllLines);
      // Single fails on a missing line and also on a repeated one, so each request has to be
      // logged exactly once.
      Assert.All(emails, e => Assert.Single(log, l => l.Contains("email=" + e)));
    }

    [Fact]
    public async Task VersionIsRefusedWithoutTheLicenceServer()
    {
      // No licence server runs in the tests, so the version handler fails with 500 and Success
      // false rather than answering a version.
      var (status, json) = await Call(program.Http, "api/version");
      Assert.Equal(HttpStatusCode.InternalServerError, status);
      Assert.False((bool)json["Success"]);
    }

    [Fact]
    public async Task FailuresCarryTheirErrorCodeAndContext()
    {
      // A login with a user name but no password is refused with the code PasswordMissing, checked
      // before the user is looked up.
      var (status, json) = await Call(program.NewClient(), "admin-login", new { Username = "nobody" });
      Assert.Equal(HttpStatusCode.InternalServerError, status);
      Assert.Equal("PasswordMissing", (string)json["ErrorMessageCode"]);

      // This employee has only the PointOfSale right. The employee list needs Report, and the
      // missing right is named in Data.Permission.
      var clerk = await Login("PointOfSale");
      (status, json) = await Call(clerk, "admin/employe/list");
      Assert.Equal(HttpStatusCode.InternalServerError, status);
      Assert.Equal("PermissionDenied", (string)json["ErrorMessageCode"]);
      Assert.Equal("Report", (string)json["Data"]["Permission"]);
    }

    // ---- Stores

    [Fact]
    public async Task StoreAddedAndRenamedIsListed()
    {
      var client = await Admin();
      // Add creates the store on the server with a default name starting "Magasin #" and answers
      // the whole record, Id included.
      var (_, store) = await Call(client, "admin/api/store/add");
      var id = (int)store["Id"];
      Assert.StartsWith("Magasin #", (string)store["Name"]);

      var name = Unique("Store");
      // The record answered by add is edited and posted back whole, so save receives every field
      // the server produced.
      store["Name"] = name;
      var (status, saved) = await Call(client, "admin/api/store/save", store);
      Assert.Equal(HttpStatusCode.OK, status);
      Assert.Equal(name, (string)saved["Name"]);

      var (_, list) = await Call(client, "admin/api/store/list");
      Assert.Contains(list, s => (int)s["Id"] == id && (string)s["Name"] == name);
    }

    [Fact]
    public async Task DisabledStoreIsNotListed()
    {
      var client = await Admin();
      var (_, store) = await Call(client, "admin/api/store/add");
      // Only Enable changes; the list answers enabled stores alone.
      store["Enable"] = false;
      await Call(client, "admin/api/store/save", store);
      var (_, list) = await Call(client, "admin/api/store/list");
      Assert.DoesNotContain(list, s => (int)s["Id"] == (int)store["Id"]);
    }

    [Fact]
    public async Task StoresNeedAnEmployeeWithTheRight()
    {
      // Two failure shapes appear here: with no employee logged in, the answer is 500 with an
      // ErrorMessageCode; with an employee lacking the right, it is 400 with a "Permission ..."
      // text in Error.
      var (status, json) = await Call(program.NewClient(), "admin/api/store/list");
      Assert.Equal(HttpStatusCode.InternalServerError, status);
      Assert.Equal("EmployeeNotConnected", (string)json["ErrorMessageCode"]);

      var clerk = await Login("PointOfSale");
      (status, json) = await Call(clerk, "admin/api/store/add");
      Assert.Equal(HttpStatusCode.BadRequest, status);
      Assert.Equal("Permission AdminApiStoreAdd", (string)json["Error"]);
      (status, json) = await Call(clerk, "admin/api/store/save", new { Name = Unique("Store"), IsDefault = true });
      Assert.Equal("Permission AdminApiStore", (string)json["Error"]);
    }

    // ---- Stickers

    [Fact]
    public async Task StickerSavedComesBackAndIsGoneAfterDelete()
    {
      var client = await Admin();
      var name = Unique("Sticker");
      // One text element and a repeat margin; the answer's Id is the new sticker's, never 0.
      var (_, saved) = await Call(client, "admin/api/sticker/save", new {
        Name = name, Bound = new { X = 0, Y = 0, Width = 300, Height = 100 }, RepeatVertical = true, RepeatVerticalMargin = 5,
        Elements = new[] { new { Type = 1, Bound = new { X = 1, Y = 2, Width = 200, Height = 30 }, FontSize = 12 } }
      });
      var id = (int)saved["Id"];
      Assert.NotEqual(0, id);

      var (_, sticker) = await Call(client, "admin/api/sticker/get?id=" + id);
      Assert.Equal(name, (string)sticker["Name"]);
      // The expected Height of 205 is not the posted Bound height of 100, so it is set by the
      // server from the posted layout rather than copied from Bound.
      Assert.Equal(205, (int)sticker["Height"]);
      Assert.Equal(200, (int)sticker["Elements"][0]["Bound"]["Width"]);

      sticker["Name"] = name + " 2";
      // Posting the fetched sticker, whose Id is set, updates that sticker in place instead of
      // creating another one.
      Assert.Equal(id, (int)(await Call(client, "admin/api/sticker/save", sticker)).Json["Id"]);
      Assert.Equal(name + " 2", (string)(await Call(client, "admin/api/sticker/get?id=" + id)).Json["Name"]);

      // Delete answers true, a get of the deleted sticker answers an empty body (null through
      // Call), and a second delete answers false.
      Assert.True((bool)(await Call(client, "admin/api/sticker/delete?id=" + id)).Json);
      Assert.Null((await Call(client, "admin/api/sticker/get?id=" + id)).Json);
      Assert.False((bool)(await Call(client, "admin/api/sticker/delete?id=" + id)).Json);
    }

    // ---- Portfolios

    [Fact]
    public async Task PortfolioSavedIsListedAndRemoved()
    {
      var title = Unique("Portfolio");
      // Portfolios are saved through the anonymous client; no employee login is used for them.
      var (_, saved) = await Call(program.Http, "api/portfolio/save", new {
        Title = new { Fr = title, En = title }, Projects = new[] { new { Title = new { Fr = "Projet un", En = "Project one" } } }
      });
      var id = (int)saved["Id"];
      // The project URL is built from the language, the portfolio id, the project's index and a
      // slug of its French title: with id 12, the first project "Projet un" gets
      // "/fr/Portfolio/12/0/projet-un".
      Assert.Equal($"/fr/Portfolio/{id}/0/projet-un", (string)saved["Projects"][0]["Url"]);

      var (_, list) = await Call(program.Http, "api/portfolio/list");
      Assert.Equal(title, (string)list.Single(p => (int)p["Id"] == id)["Title"]["Fr"]);

      // The delete answer isn't checked; the list afterwards shows whether it worked.
      await Call(program.Http, "api/portfolio/delete?id=" + id);
      (_, list) = await Call(program.Http, "api/portfolio/list");
      Assert.DoesNotContain(list, p => (int)p["Id"] == id);
    }

    // ---- Settings

    /// <summary>A new store made the default one (api/company/public-info needs it).</summary>
    async Task MakeDefaultStore(HttpClient client)
    {
      var (_, store) = await Call(client, "admin/api/store/add");
      store["IsDefault"] = true;
      await Call(client, "admin/api/store/save", store);
    }

    [Fact]
    public async Task SettingSavedIsReadByTheCodeThatUsesIt()
    {
      var client = await Admin();
      await MakeDefaultStore(client);
      var name = Unique("Shop");
      // The key "name" comes back as Name and "_Phone" as Phone in the public info, which shows
      // that the saved values reach the code that reads them.
      await SetSetting(client, "name", name);
      await SetSetting(client, "_Phone", "555-0100");

      var (_, info) = await Call(program.Http, "api/company/public-info");
      Assert.Equal(name, (string)info["Name"]);
      Assert.Equal("555-0100", (string)info["Phone"]);
    }

    [Fact]
    public async Task SettingsPostedAsAFormAreAllSaved()
    {
      var client = await Admin();
      await MakeDefaultStore(client);
      var name = Unique("Shop");
      // Both settings go in one form post; an answer with no Error field means that every field
      // was accepted.
      var response = await client.PostAsync("admin/api/setting", new FormUrlEncodedContent(new[] {
        new System.Collections.Generic.KeyValuePair<string, string>("name", name),
        new System.Collections.Generic.KeyValuePair<string, string>("_Phone", "555-0101") }));
      Assert.Null((string)JToken.Parse(await response.Content.ReadAsStringAsync())["Error"]);

      var (_, info) = await Call(program.Http, "api/company/public-info");
      Assert.Equal(name, (string)info["Name"]);
      Assert.Equal("555-0101", (string)info["Phone"]);
    }

    [Fact]
    public async Task SettingIsRefusedWithoutTheRight()
    {
      var client = await Admin();
      await MakeDefaultStore(client);
      // The name is read first so that the test can show it is unchanged after the refused call.
      var before = (string)(await Call(program.Http, "api/company/public-info")).Json["Name"];

      // A GET carrying key and value in the query string, sent by a PointOfSale employee, is
      // answered with an Error and writes nothing.
      var (_, json) = await Call(await Login("PointOfSale"), "admin/api/setting?key=name&value=" + Unique("Refused"));
      Assert.NotNull((string)json["Error"]);
      Assert.Equal(before, (string)(await Call(program.Http, "api/company/public-info")).Json["Name"]);
    }

    // ---- Transport schedules

    [Fact]
    public async Task TransportSchedulesComeBackWithTheirIds()
    {
      var client = await Admin();
      try
      {
        // Ids 3 and 7 are given, and the two schedules with Id 0 ask for new ids. The first
        // schedule carries two ship exceptions with codes in lower case.
        var (status, schedules) = await Call(client, "admin/api/transport-schedule/save", new object[] {
          new { Id = 3, ShipExceptions = new object[] {
            new { CountryCodes = new[] { "ca" }, RegionCodes = new[] { "qc" }, PostalCodes = new[] { "h2x 1a1" } },
            new { RegionCodes = new[] { "on" } } } },
          new { Id = 0 }, new { Id = 7 }, new { Id = 0 }
        });
        Assert.Equal(HttpStatusCode.OK, status);
        // The order is kept: 3 and 7 stay as they are, and the Id 0 entries become 8 then 9,
        // numbered after the highest given id, 7.
        Assert.Equal(new[] { 3, 8, 7, 9 }, schedules.Select(s => (int)s["Id"]));
        // Two exceptions were posted and only one comes back; Single fails if that count changes.
        var exception = schedules[0]["ShipExceptions"].Single();
        // The codes come back in upper case, and the postal code also loses its space, "h2x 1a1"
        // becoming "H2X1A1".
        Assert.Equal("CA", (string)exception["CountryCodes"][0]);
        Assert.Equal("QC", (string)exception["RegionCodes"][0]);
        Assert.Equal("H2X1A1", (string)exception["PostalCodes"][0]);

        // Without a body Call sends a GET, which the save handler answers with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Call(client, "admin/api/transport-schedule/save")).Status);
      }
      finally
      {
        // back to the default schedule of a new database
        await Call(client, "admin/api/transport-schedule/save", new object[0]);
      }
    }

    // ---- Restart

    [Fact]
    public async Task DataWrittenThroughTheHandlersIsThereAfterRestart()
    {
      // One record of each kind is written through the handlers before the restart, each with a
      // unique name so that it can be found after it.
      var client = await Admin();
      var (_, store) = await Call(client, "admin/api/store/add");
      var storeName = Unique("Store");
      store["Name"] = storeName;
      store["IsDefault"] = true;
      await Call(client, "admin/api/store/save", store);
      var stickerName = Unique("Sticker");
      var idSticker = (int)(await Call(client, "admin/api/sticker/save", new { Name = stickerName })).Json["Id"];
      var title = Unique("Portfolio");
      var idPortfolio = (int)(await Call(program.Http, "api/portfolio/save", new { Title = new { Fr = title } })).Json["Id"];
      var shopName = Unique("Shop");
      // This setting is written as a GET with key and value in the query string, the form that the
      // refused call above also used.
      await Call(client, "admin/api/setting?key=name&value=" + shopName);
      // a product without a friendly address (nothing set but its id, saved by another process than the program) does not
      // stop the next start
      Assert.Contains("product=", program.RunOnProgramClasses("var p = new Pos.Shared.Product();\np.Save();\nConsole.WriteLine(\"product=\" + p.Id);"));

      // The program is stopped and started again on the same database. Everything checked after
      // this point has to come from storage.
      program.Restart();

      // The test logs in again with a new employee rather than reusing the client from before the
      // restart.
      client = await Login();
      Assert.Contains((await Call(client, "admin/api/store/list")).Json, s => (int)s["Id"] == (int)store["Id"] && (string)s["Name"] == storeName);
      Assert.Equal(stickerName, (string)(await Call(client, "admin/api/sticker/get?id=" + idSticker)).Json["Name"]);
      Assert.Contains((await Call(program.Http, "api/portfolio/list")).Json, p => (int)p["Id"] == idPortfolio && (string)p["Title"]["Fr"] == title);
      Assert.Equal(shopName, (string)(await Call(program.Http, "api/company/public-info")).Json["Name"]);
    }
  }
}
