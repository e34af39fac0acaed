using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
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

    static int FreePort()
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
