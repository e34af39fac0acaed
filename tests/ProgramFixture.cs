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
    public readonly HttpClient Http;
    public readonly CookieContainer Cookies = new CookieContainer();

    public ProgramFixture()
    {
      Root = FindRoot();
      RunDir = Path.Combine(Path.GetTempPath(), "oblelor-tests-" + Guid.NewGuid().ToString("N"));
      Port = FreePort();
      var output = Run("start");
      Assert.Contains("The program runs at", output);
      Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) {
        BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromMinutes(5)
      };
    }

    string Run(string verb)
    {
      var info = new ProcessStartInfo("bash", $"\"{Path.Combine(Root, "run.sh")}\" {verb}") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      info.EnvironmentVariables["PORT"] = Port.ToString();
      info.EnvironmentVariables["SQL_PORT"] = FreePort().ToString();
      info.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
      info.EnvironmentVariables["RUN_DIR"] = RunDir;
      using (var process = Process.Start(info))
      {
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return stdout.Result + stderr.Result;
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
