using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
  /// <summary>The started program (run.sh) on free loopback ports, with a fresh run folder; stopped after the tests.</summary>
  public sealed class ProgramFixture : IDisposable
  {
    public readonly string Root;
    public readonly string RunDir;
    public readonly int Port;
    public readonly int SqlPort;
    public readonly int WebSocketPort;
    public readonly int FastCgiPort;
    public readonly HttpClient Http;
    public readonly CookieContainer Cookies = new CookieContainer();

    public ProgramFixture()
    {
      Root = FindRoot();
      RunDir = Path.Combine(Path.GetTempPath(), "oblelor-tests-" + Guid.NewGuid().ToString("N"));
      Port = FreePort();
      SqlPort = FreePort();
      WebSocketPort = FreePort();
      FastCgiPort = FreePort();
      var output = Run("start");
      Assert.Contains("The program runs at", output);
      Http = NewClient(Cookies);
    }

    /// <summary>Stops the program and starts it again on the same ports and data.</summary>
    public void Restart()
    {
      Run("stop");
      Assert.Contains("The program runs at", Run("start"));
    }

    /// <summary>A client with its own cookies (its own session), on the started program.</summary>
    public HttpClient NewClient(CookieContainer cookies = null)
    {
      return new HttpClient(new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false }) {
        BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromMinutes(5)
      };
    }

    /// <summary>Makes an employee as the README says (tools/create-employee.sh); permissions as Permission names.</summary>
    public string CreateEmployee(string username, string password, string permissions = null)
    {
      return Run("tools/create-employee.sh", $"\"{username}\" \"{password}\"" + (permissions == null ? "" : $" \"{permissions}\""));
    }

    /// <summary>A new client logged in to the back office (admin-login) as the given employee.</summary>
    public async Task<HttpClient> LoggedInClient(string username, string password)
    {
      var client = NewClient();
      var login = await client.PostAsync("admin-login", TestHelpers.Json(new { Username = username, Password = password })).ConfigureAwait(false);
      Assert.Equal("true", await login.Content.ReadAsStringAsync().ConfigureAwait(false));
      return client;
    }

    /// <summary>A new employee (see CreateEmployee) logged in on a client of its own.</summary>
    public Task<HttpClient> NewEmployeeClient(string username, string password, string permissions = null)
    {
      CreateEmployee(username, password, permissions);
      return LoggedInClient(username, password);
    }

    /// <summary>The connection string of the program's database, as its Web.config gives it.</summary>
    public string ConnectionString =>
      WebUtility.HtmlDecode(Regex.Match(File.ReadAllText(Path.Combine(RunDir, "app", "Web.config")), "connectionString=\"([^\"]*)\"").Groups[1].Value);

    /// <summary>Rows of a query on the program's database (the SQL Server stand-in), connected to as the program does.</summary>
    public List<object[]> Query(string sql, params (string name, object value)[] parameters)
    {
      using (var connection = new SqlConnection(ConnectionString + ";Pooling=false"))
      using (var command = new SqlCommand(sql, connection))
      {
        connection.Open();
        foreach (var (name, value) in parameters)
          command.Parameters.AddWithValue(name, value);
        var rows = new List<object[]>();
        using (var reader = command.ExecuteReader())
          while (reader.Read())
          {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
        return rows;
      }
    }

    /// <summary>Runs C# with Mono's csharp on the program's classes and its database, as tools/create-employee.sh does
    /// (what a till's code does, or what has no handler in the program): the code has the database as `db`, also set as
    /// Oblelor.GlobalDb.Default; with <paramref name="setSqlConnectionString"/>, its connection string as `connection`, also
    /// set in WebSite.Sql. Returns what the script writes (output, then errors); with <paramref name="mustSucceed"/>, a
    /// script that ends in error fails the test.</summary>
    public string RunOnProgramClasses(string code, bool setSqlConnectionString = false, bool mustSucceed = false)
    {
      var prelude = setSqlConnectionString
        ? $"var connection = @\"{ConnectionString}\";\nvar db = new Oblelor.Database.SqlServer.SqlServerDatabase(connection);\n" +
          "Oblelor.GlobalDb.Default = db;\nWebSite.Sql.SqlConnectionString = connection;\n"
        : $"var db = new Oblelor.Database.SqlServer.SqlServerDatabase(@\"{ConnectionString}\");\nOblelor.GlobalDb.Default = db;\n";
      var script = Path.Combine(Path.GetTempPath(), "program-classes-" + Guid.NewGuid().ToString("N") + ".cs");
      File.WriteAllText(script, prelude + code + "\n");
      try
      {
        var info = new ProcessStartInfo("csharp", $"-r:System.Data -r:System.Web -r:WebSite.dll -r:protobuf-net.dll -r:Newtonsoft.Json.dll \"{script}\"") {
          WorkingDirectory = Path.Combine(RunDir, "app", "bin"), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var process = Process.Start(info))
        {
          var stderr = process.StandardError.ReadToEndAsync();
          var output = process.StandardOutput.ReadToEnd() + stderr.Result;
          process.WaitForExit();
          if (mustSucceed)
            Assert.True(process.ExitCode == 0, output);
          return output;
        }
      }
      finally { File.Delete(script); }
    }

    /// <summary>A customer with an account (password set through Customer.SetPassword, saved by Customer.Save) and a bare
    /// product, made by the program's classes in another process (the shop has no sign-up call); gives the product's id.</summary>
    public int CreateCustomerAndProduct(string email, string name, string password)
    {
      var output = RunOnProgramClasses(
        $"var c = new Pos.Shared.Customer {{ Email = \"{email}\", Name = \"{name}\" }};\nc.SetPassword(\"{password}\");\nc.Save();\n" +
        "var p = new Pos.Shared.Product();\np.Save();\nConsole.WriteLine(\"product=\" + p.Id);\n");
      var match = Regex.Match(output, @"product=(\d+)");
      Assert.True(match.Success, output);
      return int.Parse(match.Groups[1].Value);
    }

    string Run(string verb) => Run("run.sh", verb);

    string Run(string script, string arguments)
    {
      var info = new ProcessStartInfo("bash", $"\"{Path.Combine(Root, script)}\" {arguments}") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      info.EnvironmentVariables["PORT"] = Port.ToString();
      info.EnvironmentVariables["SQL_PORT"] = SqlPort.ToString();
      info.EnvironmentVariables["WS_PORT"] = WebSocketPort.ToString();
      info.EnvironmentVariables["FCGI_PORT"] = FastCgiPort.ToString();
      info.EnvironmentVariables["RUN_DIR"] = RunDir;
      using (var process = Process.Start(info))
      {
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        var output = stdout.Result + stderr.Result;
        if (process.ExitCode != 0)
          output += $"[{script} {arguments}: exit {process.ExitCode}]";
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "oblelor-tests-run.log"), $"== {script} {arguments}\n{output}\n");
        return output;
      }
    }

    /// <summary>A loopback port free at the time of the call.</summary>
    internal static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    static string FindRoot()
    {
      var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      while (dir != null && !File.Exists(Path.Combine(dir.FullName, "run.sh")))
        dir = dir.Parent;
      return dir?.FullName ?? throw new InvalidOperationException("run.sh not found above " + AppDomain.CurrentDomain.BaseDirectory);
    }

    public void Dispose()
    {
      Run("stop");
      try { Directory.Delete(RunDir, true); } catch { }
    }
  }

  [CollectionDefinition("program")]
  public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
