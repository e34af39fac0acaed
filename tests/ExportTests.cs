using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>
  /// The local stand-ins of the outside servers the exports upload to, each on a free loopback port with a folder of its
  /// own: Debian's sshd as the Probance SFTP server (its own config and host key, a password user made for the run, sftp
  /// only) and pyftpdlib as the Menotte FTP server. Started once for the class, stopped after it.
  /// </summary>
  public sealed class ExportServers : IDisposable
  {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "oblelor-export-servers-" + Guid.NewGuid().ToString("N"));
    public readonly int SftpPort = ProgramFixture.FreePort(), FtpPort = ProgramFixture.FreePort();
    public readonly string SftpUser = "obl" + Guid.NewGuid().ToString("N").Substring(0, 8), SftpPassword = "sftp-" + Guid.NewGuid().ToString("N");
    public readonly string FtpUser = "menotte", FtpPassword = "ftp-" + Guid.NewGuid().ToString("N");
    public string SftpUploadDir => Path.Combine(Root, "sftp", "upload");
    public string FtpDir => Path.Combine(Root, "ftp");
    readonly Process sshd, ftpd;
    bool userMade;

    public ExportServers()
    {
      var home = Path.Combine(Root, "sftp");
      Directory.CreateDirectory(SftpUploadDir);
      Directory.CreateDirectory(FtpDir);
      Directory.CreateDirectory("/run/sshd");
      Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{Root}/host_key\"");
      Run("useradd", $"-M -d \"{home}\" -s /usr/sbin/nologin {SftpUser}");
      userMade = true;
      Run("sh", $"-c \"echo '{SftpUser}:{SftpPassword}' | chpasswd\"");
      Run("chown", $"{SftpUser} \"{SftpUploadDir}\"");
      File.WriteAllText(Path.Combine(Root, "sshd_config"), string.Join("\n",
        $"ListenAddress 127.0.0.1:{SftpPort}", $"HostKey {Root}/host_key", $"PidFile {Root}/sshd.pid", "UsePAM no",
        "PasswordAuthentication yes", "KbdInteractiveAuthentication no", "PubkeyAuthentication no", $"AllowUsers {SftpUser}",
        "Subsystem sftp internal-sftp", "ForceCommand internal-sftp") + "\n");
      sshd = Start("/usr/sbin/sshd", $"-D -f \"{Root}/sshd_config\" -E \"{Root}/sshd.log\"", false);
      // pyftpdlib logs every command: into a file, so that a full pipe never stops it
      ftpd = Start("bash", $"-c \"exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p {FtpPort} -w -d '{FtpDir}' -u {FtpUser} -P {FtpPassword} > '{Root}/ftp.log' 2>&1\"", false);
      WaitForPort(SftpPort);
      WaitForPort(FtpPort);
    }

    static void WaitForPort(int port)
    {
      for (var i = 0; i < 100; i++)
      {
        try { using (new TcpClient("127.0.0.1", port)) return; }
        catch (SocketException) { Thread.Sleep(100); }
      }
      throw new InvalidOperationException("nothing answers on port " + port);
    }

    static Process Start(string file, string arguments, bool redirect = true) =>
      Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = redirect, RedirectStandardError = redirect });

    static void Run(string file, string arguments)
    {
      using (var process = Start(file, arguments))
      {
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        if (process.ExitCode != 0)
          throw new InvalidOperationException($"{file} {arguments}: {output.Result}{error.Result}");
      }
    }

    public void Dispose()
    {
      foreach (var process in new[] { sshd, ftpd })
        try { process?.Kill(); process?.WaitForExit(5000); } catch { }
      if (userMade)
        try { Run("userdel", SftpUser); } catch { }
      try { Directory.Delete(Root, true); } catch { }
    }
  }

  /// <summary>
  /// The exports and the other outside services: Probance (SFTP, the admin calls and the scheduled tasks), Menotte (FTP),
  /// MailChimp and ShipDay, whose calls fail here for want of a network.
  /// </summary>
  [Collection("program")]
  public class ExportTests : IClassFixture<ExportServers>
  {
    const string ProbanceUrl = "admin/api/probance/generateDownloadFileProductAndUpload";
    static readonly string AdminUser = Unique("exports"), AdminPassword = "exports-pw";
    static bool adminMade;
    readonly ProgramFixture program;
    readonly ExportServers servers;

    public ExportTests(ProgramFixture program, ExportServers servers)
    {
      this.program = program;
      this.servers = servers;
    }

    string AppData => Path.Combine(program.RunDir, "app", "App_Data");

    string Log(string prefix) =>
      string.Concat(Directory.GetFiles(Path.Combine(AppData, "logs"), prefix + "*.txt").OrderBy(f => f).Select(File.ReadAllText));

    static async Task WaitFor(Func<bool> condition, int seconds = 40)
    {
      for (var end = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(250))
        Assert.True(DateTime.Now < end, "timed out");
    }

    async Task<HttpClient> Admin()
    {
      if (!adminMade)
      {
        program.CreateEmployee(AdminUser, AdminPassword);
        adminMade = true;
      }
      return await program.LoggedInClient(AdminUser, AdminPassword);
    }

    Task SetProbance(HttpClient admin, bool enable, string password = null, DateTime lastExport = default) =>
      SetSetting(admin, "_Probance", new {
        Enable = enable, ExportAllProducts = true, SftpHost = "127.0.0.1", Port = servers.SftpPort, Username = servers.SftpUser,
        Pass = password ?? servers.SftpPassword, TimeoutConnect = 10, LastExport = lastExport
      });

    static async Task<HttpResponseMessage> Export(HttpClient admin, bool upload) => await admin.PostAsync(ProbanceUrl, Json(upload ? "true" : "false"));

    /// <summary>A customer made as the shop makes one: a newsletter subscription. Gives its id.</summary>
    async Task<(int id, string email)> CreateCustomer(HttpClient admin, string name = "Julie Gagnon")
    {
      var email = Unique("client") + "@example.com";
      var answer = JObject.Parse(await (await program.NewClient().PostAsync("api/newsletter", Json(new { Email = email, Name = name }))).Content.ReadAsStringAsync());
      Assert.True((bool)answer["Added"]);
      return (await CustomerId(admin, email), email);
    }

    static async Task<int> CustomerId(HttpClient admin, string email) =>
      (int)JArray.Parse(await admin.GetStringAsync("admin/customers/list")).Single(c => (string)c["Email"] == email)["Id"];

    /// <summary>
    /// A customer with an account logged in (api/login) with <paramref name="qty"/> of a product in his cart
    /// (api/add-to-cart). The shop has no sign-up call, so the account is made by Mono's csharp on the program's classes, as
    /// tools/create-employee.sh makes an employee. Gives the customer's id.
    /// </summary>
    async Task<int> CustomerWithCart(HttpClient admin, int idProduct, int qty)
    {
      var email = Unique("panier") + "@example.com";
      program.RunOnProgramClasses($"var c = new Pos.Shared.Customer {{ Email = \"{email}\", Name = \"Marc Panier\" }};\nc.SetPassword(\"pw\");\nc.Save();", mustSucceed: true);
      var shop = program.NewClient();
      var login = JObject.Parse(await (await shop.PostAsync("api/login", Json(new { Email = email, Password = "pw" }))).Content.ReadAsStringAsync());
      Assert.True((bool)login["IsLogged"], login.ToString());
      Assert.Equal(qty, (int)JObject.Parse(await shop.GetStringAsync($"api/add-to-cart?idProduct={idProduct}&qty={qty}"))["NbItems"]);
      return await CustomerId(admin, email);
    }

    /// <summary>
    /// A product sold on the web site, made by the LightSpeed import with its description, category and photo (fetched
    /// from the program's own site). Gives its id and title. A store price list (SMS) is imported first: the first product
    /// saved after the program starts stays off the web site until the next start (a fault of the product cache, not of
    /// the exports).
    /// </summary>
    async Task<(int id, string title)> CreateWebProduct(HttpClient admin)
    {
      var barcode = "7" + new Random().Next(10000000, 99999999) + "123";
      await Import(admin, "admin/api/import/sms/product-list-per-store", $"Liste des produits en prix magasin\nSous-Dept :;;Decoration\n{barcode};;{Unique("Vase")};;;;;;;;;;;;12\n");
      var sku = Unique("LP");
      var title = Unique("Lampe");
      var ids = new Random().Next(100000, 999999);
      var lightSpeed = "Internal_ID;Internal_Variant_ID;Visible;FC_Title_Long;US_Title_Long;FC_Description_Long;US_Description_Long;Price;Stock_Track;SKU;FC_Category_1;US_Category_1;Images\n"
        + $"{ids};{ids + 1};Y;{title};{title};Une lampe;A lamp;25;N;{sku};Luminaires;Lighting;http://127.0.0.1:{program.Port}/images/pos/photoNA.png\n";
      Assert.Equal(1, (int)JObject.Parse(await Import(admin, "admin/import/lightspeed/product/upload", lightSpeed))["Products"]["NbCreated"]);
      var products = JArray.Parse(await admin.GetStringAsync("Api/NewProducts?Nb=10000"));
      return ((int)products.Single(p => (string)p["Code"] == sku)["Id"], title);
    }

    static async Task<string> Import(HttpClient admin, string path, string csv)
    {
      var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(csv)), "file", "import.csv" } };
      var response = await admin.PostAsync(path, form);
      var answer = await response.Content.ReadAsStringAsync();
      Assert.True(response.IsSuccessStatusCode, answer);
      return answer;
    }

    /// <summary>
    /// A sale of 2 at 25 $ (and a return of 1 when asked) dropped as a JSON file into the drop folder of the transactions,
    /// and saved by the program.
    /// </summary>
    async Task DropSale(int idCustomer, int idProduct, DateTime date, string deliveryOption = "None", bool withReturn = false)
    {
      var lines = new[] { new { IdProduct = idProduct, Qty = 2, UnitPrice = 25m }, new { IdProduct = idProduct, Qty = -1, UnitPrice = 25m } };
      var json = JsonConvert.SerializeObject(new {
        IdCustomer = idCustomer, IdStore = 1, Type = "Sales", DeliveryOption = deliveryOption, Employee = AdminUser, DateCreated = date,
        Lines = lines.Take(withReturn ? 2 : 1)
      });
      var name = Unique("sale") + ".json";
      var file = Path.Combine(AppData, "Transactions", "drop", name);
      File.WriteAllText(Path.Combine(program.RunDir, name), json);
      File.Move(Path.Combine(program.RunDir, name), file);
      await WaitFor(() => !File.Exists(file), 20);
    }

    /// <summary>The queue and the settings are read and moved where the program keeps them: its database.</summary>
    object Sql(string sql, DateTime? date = null, bool scalar = false)
    {
      var connectionString = new SqlConnectionStringBuilder(program.ConnectionString) { Pooling = false };
      using (var connection = new SqlConnection(connectionString.ConnectionString))
      using (var command = new SqlCommand(sql, connection))
      {
        connection.Open();
        if (date != null) command.Parameters.AddWithValue("@date", date.Value);
        return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
      }
    }

    int QueueCount(string name, string condition = "1 = 1", DateTime? date = null) =>
      Convert.ToInt32(Sql($"select count(*) from queue where name = '{name}' and {condition}", date, true));

    JObject SavedSetting(string key) => JObject.Parse((string)Sql($"select value from settings where [key] = '{key}'", null, true));

    string Uploaded(string prefix) =>
      Directory.GetFiles(servers.SftpUploadDir, prefix + "*.csv").Where(f => Regex.IsMatch(Path.GetFileName(f), "^" + prefix + @"\d{8}\.csv$"))
        .Select(File.ReadAllText).SingleOrDefault();

    void ClearUploads()
    {
      foreach (var file in Directory.GetFiles(servers.SftpUploadDir)) File.Delete(file);
    }

    [Fact]
    public async Task ProbanceExportWithUploadSendsTheFiveFilesOfTheProgramsDataToTheSftpServer()
    {
      var admin = await Admin();
      var (idProduct, title) = await CreateWebProduct(admin);
      var (idCustomer, email) = await CreateCustomer(admin);
      await DropSale(idCustomer, idProduct, DateTime.Now, withReturn: true);
      var idCartCustomer = await CustomerWithCart(admin, idProduct, 3);
      await SetProbance(admin, false);
      ClearUploads();

      var response = await Export(admin, true);

      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      Assert.Contains($"\n{idProduct};{title};Une lampe;", Uploaded("product_catalog_"));
      Assert.Contains($"\n{idProduct};{title};Une lampe;", Uploaded("article_catalog_"));
      Assert.Contains($";{email};", Uploaded("customer_"));
      // the sold line, not the returned one
      Assert.Contains($";{idProduct};{idProduct};2;50.00;", Uploaded("transaction_").Split('\n').Single(l => l.StartsWith(email + ";")));
      Assert.Contains($"\n{idCartCustomer};", Uploaded("panier_"));
      Assert.Contains($";{idProduct};{idProduct};3;75.00;", Uploaded("panier_"));
      Assert.Contains("uploading upload/customer_", Log("Probance-ftp"));
    }

    [Fact]
    public async Task ProbanceExportWithoutUploadWritesTheFilesAndReturnsTheirNames()
    {
      var admin = await Admin();
      var (_, email) = await CreateCustomer(admin);
      await SetProbance(admin, false);

      var names = JArray.Parse(await (await Export(admin, false)).Content.ReadAsStringAsync()).Values<string>().ToList();

      var date = DateTime.Now.ToString("yyyyMMdd");
      Assert.Equal(new[] { "product_catalog_", "article_catalog_", "customer_", "panier_", "transaction_" }.Select(n => n + date + ".csv"), names);
      Assert.Contains($";{email};", File.ReadAllText(Path.Combine(AppData, "probance", "customer_" + date + ".csv")));
    }

    [Fact]
    public async Task ProbanceResetClearsTheLastExportSoTheNextRunExportsEveryCustomer()
    {
      var admin = await Admin();
      var (_, email) = await CreateCustomer(admin);
      // as after an export that ran later than the customer was saved: only customers changed since then are sent
      await SetProbance(admin, false, lastExport: DateTime.Now.AddHours(1));
      async Task<string> ExportedCustomers()
      {
        var names = JArray.Parse(await (await Export(admin, false)).Content.ReadAsStringAsync()).Values<string>();
        return File.ReadAllText(Path.Combine(AppData, "probance", names.Single(n => n.StartsWith("customer_"))));
      }
      Assert.DoesNotContain(email, await ExportedCustomers());

      var reset = await admin.PostAsync("admin/api/probance/reset", Json("{}"));

      Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
      Assert.Contains($";{email};", await ExportedCustomers());
    }

    [Fact]
    public async Task ProbanceDailyAndHourlyTasksRunThroughTheSchedulerUploadAndQueueTheirNextRun()
    {
      var admin = await Admin();
      var (_, email) = await CreateCustomer(admin);
      ClearUploads();
      await SetProbance(admin, true);
      try
      {
        // the program queued both tasks at its start, for the next midnight and the next hour: they are made due now
        Assert.Equal(2, Sql("update queue set date = @date where name in ('ProbanceDailyTask', 'ProbanceHourlyTask')", DateTime.Now.AddMinutes(-1)));

        await WaitFor(() => Directory.GetFiles(servers.SftpUploadDir).Length == 7);

        Assert.Contains($";{email};", Uploaded("customer_"));
        var hourly = Directory.GetFiles(servers.SftpUploadDir).Select(Path.GetFileName).Where(f => f.Contains(".rt")).OrderBy(f => f);
        Assert.Equal(new[] { "panier_", "transaction_" }.Select(n => n + DateTime.Now.ToString("yyyyMMdd.'rt'HH") + "0.csv"), hourly);
        await WaitFor(() => QueueCount("ProbanceDailyTask", "date > @date", DateTime.Now) == 1 && QueueCount("ProbanceHourlyTask", "date > @date", DateTime.Now) == 1, 10);
        Assert.True((DateTime)SavedSetting("_Probance")["LastExport"] > DateTime.Today.AddDays(-1));
      }
      finally
      {
        await SetProbance(admin, false);
      }
    }

    [Fact]
    public async Task AFailedUploadFailsTheCallAndTheScheduledDailyRunKeepsItsDateAndIsQueuedAgain()
    {
      var admin = await Admin();
      var lastExport = new DateTime(2026, 1, 2, 3, 4, 5);
      await SetProbance(admin, false, "wrong-password", lastExport);

      var response = await Export(admin, true);

      Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
      Assert.False((bool)JObject.Parse(await response.Content.ReadAsStringAsync())["Success"]);
      Assert.Contains("error ", Log("Probance-ftp"));

      await SetProbance(admin, true, "wrong-password", lastExport);
      try
      {
        Assert.Equal(1, Sql("update queue set date = @date where name = 'ProbanceDailyTask'", DateTime.Now.AddMinutes(-1)));
        await WaitFor(() => QueueCount("ProbanceDailyTask", "date > @date", DateTime.Now) == 1, 30);
        Assert.Equal(lastExport, (DateTime)SavedSetting("_Probance")["LastExport"]);
      }
      finally
      {
        await SetProbance(admin, false);
      }
    }

    [Fact]
    public async Task MenotteExportUploadsSalesRepAndLastWeeksTransactionsToTheFtpServerAndQueuesTheNextSunday()
    {
      var admin = await Admin();
      var (idProduct, _) = await CreateWebProduct(admin);
      var (idCustomer, _) = await CreateCustomer(admin);
      var today = DateTime.Today;
      var days = ((int)DayOfWeek.Sunday - (int)today.DayOfWeek + 7) % 7;
      var nextSunday = today.AddDays(days == 0 ? 7 : days);
      // last week runs from the Sunday before the previous one to the previous Sunday
      await DropSale(idCustomer, idProduct, nextSunday.AddDays(-10).AddHours(12));
      var (idCustomerThisWeek, _) = await CreateCustomer(admin);
      await DropSale(idCustomerThisWeek, idProduct, DateTime.Now);
      var folder = Unique("menotte");
      Directory.CreateDirectory(Path.Combine(servers.FtpDir, folder));
      // disabling removes any queued run; enabled again without a last run, the export is queued at once
      await SetSetting(admin, "_Menotte", new { IsEnable = false });
      await SetSetting(admin, "_Menotte", new {
        IsEnable = true, LastRun = DateTime.MinValue,
        Ftp = new { FtpServer = "127.0.0.1", FtpPort = servers.FtpPort, FtpFolder = folder, FtpUsername = servers.FtpUser, FtpPassword = servers.FtpPassword }
      });
      try
      {
        // once both files are sent, the run is recorded and the next one queued for next Sunday at 1:00
        await WaitFor(() => QueueCount("MenotteReportingModule", "date > @date", DateTime.Now.AddMinutes(1)) == 1);
        Assert.Equal(nextSunday.AddHours(1), (DateTime)Sql("select date from queue where name = 'MenotteReportingModule'", null, true));

        Assert.Contains($";{AdminUser}", File.ReadAllText(Path.Combine(servers.FtpDir, folder, "salesrep.csv")));
        var lines = File.ReadAllLines(Path.Combine(servers.FtpDir, folder, "transaction.csv"));
        Assert.DoesNotContain(lines, l => l.StartsWith(idCustomerThisWeek + ";"));
        var line = lines.Single(l => l.StartsWith(idCustomer + ";"));
        Assert.Contains($";{nextSunday.AddDays(-10):yyyyMMdd};1200;", line);
        Assert.Contains($";{idProduct};2;", line);
      }
      finally
      {
        await SetSetting(admin, "_Menotte", new { IsEnable = false });
      }
      Assert.Equal(0, QueueCount("MenotteReportingModule"));
    }

    [Fact]
    public async Task SavingACustomerWithMailChimpOnLogsTheFailedCallAndTheSaveStillSucceeds()
    {
      var admin = await Admin();
      await SetSetting(admin, "_MailChimpList", "list1");
      await SetSetting(admin, "_MailChimpApiKey", "test-key-us1");
      try
      {
        var name = Unique("Abonne") + " Tremblay";
        var (_, email) = await CreateCustomer(admin, name);

        Assert.Contains($"SyncToMailChimp {email} True", Log("MailChimpApi"));
        Assert.Contains("Error while sync with MailChimp of " + name, Log("mailchip"));
      }
      finally
      {
        await SetSetting(admin, "_MailChimpApiKey", "");
      }
    }

    [Fact]
    public async Task AShipDaySaleIsSentToShipDayAndTheFailedCallIsLogged()
    {
      var admin = await Admin();
      // the settings read "_ShipDay" once: the program reads the new value when it starts again
      await SetSetting(admin, "_ShipDay", new { IsEnable = true, ApiKey = "test-key" });
      // on a machine busy with other runs, a start now and then finds nothing answering: once more then
      try { program.Restart(); } catch (Exception) { program.Restart(); }
      admin = await Admin();
      var (idProduct, _) = await CreateWebProduct(admin);
      var (idCustomer, _) = await CreateCustomer(admin);
      var before = Log("ShipDay").Length;

      await DropSale(idCustomer, idProduct, DateTime.Now, "ShipDay");

      await WaitFor(() => Log("ShipDay").Length > before, 20);
      var entry = JObject.Parse(Log("ShipDay").Substring(before).Trim().Split('\n').Last());
      Assert.True((int)entry["Id"] > 0);
      Assert.NotEqual("AddressNotSet", (string)entry["Error"]);
      Assert.False(string.IsNullOrWhiteSpace((string)entry["Error"]));
      await SetSetting(admin, "_ShipDay", new { IsEnable = false });
    }
  }
}
