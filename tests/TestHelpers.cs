using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
  /// <summary>What the test files share to call the program: JSON bodies, GET and POST of JSON, the settings, unique names.</summary>
  public static class TestHelpers
  {
    /// <summary>A name of its own: the prefix and ten random characters.</summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

    /// <summary>A JSON body: the object serialized, a string as it is.</summary>
    public static StringContent Json(object body) => new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>The text of the answer to a GET.</summary>
    public static async Task<string> Get(HttpClient client, string path) => await (await client.GetAsync(path)).Content.ReadAsStringAsync();

    /// <summary>The text of the answer to a POST of the body as JSON.</summary>
    public static async Task<string> Post(HttpClient client, string path, object body) =>
      await (await client.PostAsync(path, Json(JToken.FromObject(body).ToString()))).Content.ReadAsStringAsync();

    /// <summary>The JSON answer to a GET.</summary>
    public static async Task<JToken> GetJson(HttpClient client, string path) => JToken.Parse(await Get(client, path));

    /// <summary>The JSON answer to a POST of the body as JSON.</summary>
    public static async Task<JToken> PostJson(HttpClient client, string path, object body) => JToken.Parse(await Post(client, path, body));

    /// <summary>Sets a setting of the shop (admin/api/setting; a value that is not a string as its JSON); the answer must
    /// carry no error.</summary>
    public static async Task SetSetting(HttpClient admin, string key, object value)
    {
      var text = value as string ?? JsonConvert.SerializeObject(value);
      var answer = await admin.GetStringAsync($"admin/api/setting?key={key}&value={Uri.EscapeDataString(text)}");
      Assert.Null((string)JObject.Parse(answer)["Error"]);
    }
  }

  /// <summary>A local SMTP server for the tests: accepts every message on a free loopback port and keeps it.</summary>
  public sealed class SmtpCatcher
  {
    public class Message
    {
      public string From;
      public List<string> To = new List<string>();
      public string Data;
      public string Header(string name) => Regex.Match(Data, "^" + name + @": (.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
      /// <summary>The subject, its encoded words (=?utf-8?Q?...?= or B) decoded.</summary>
      public string Subject => Regex.Replace(Header("Subject"), @"=\?utf-8\?([QB])\?(.*?)\?=", w => w.Groups[1].Value.ToUpperInvariant() == "B"
        ? Encoding.UTF8.GetString(Convert.FromBase64String(w.Groups[2].Value))
        : Encoding.UTF8.GetString(Regex.Matches(w.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})|.").Cast<Match>()
            .Select(m => m.Groups[1].Success ? Convert.ToByte(m.Groups[1].Value, 16) : (byte)m.Value[0]).ToArray()), RegexOptions.IgnoreCase);
      /// <summary>The text of a single-part message (base64 decoded).</summary>
      public string Body
      {
        get
        {
          var split = Data.IndexOf("\r\n\r\n", StringComparison.Ordinal);
          var body = split < 0 ? "" : Data.Substring(split + 4);
          return Header("Content-Transfer-Encoding").Equals("base64", StringComparison.OrdinalIgnoreCase)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "").Trim())) : body;
        }
      }
    }

    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly List<Message> messages = new List<Message>();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public SmtpCatcher()
    {
      listener.Start();
      Task.Run(async () =>
      {
        while (true)
        {
          var client = await listener.AcceptTcpClientAsync();
          _ = Task.Run(() => Serve(client));
        }
      });
    }

    void Serve(TcpClient client)
    {
      using (client)
      using (var stream = client.GetStream())
      using (var reader = new StreamReader(stream, Encoding.ASCII))
      using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
      {
        writer.WriteLine("220 catcher");
        var message = new Message();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          var verb = line.Split(' ')[0].ToUpperInvariant();
          if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
          if (verb == "MAIL") message.From = Regex.Match(line, "<(.*)>").Groups[1].Value;
          if (verb == "RCPT") message.To.Add(Regex.Match(line, "<(.*)>").Groups[1].Value);
          if (verb != "DATA") { writer.WriteLine("250 ok"); continue; }
          writer.WriteLine("354 go on");
          var data = new StringBuilder();
          while ((line = reader.ReadLine()) != null && line != ".")
            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
          message.Data = data.ToString();
          lock (messages) messages.Add(message);
          message = new Message();
          writer.WriteLine("250 kept");
        }
      }
    }

    /// <summary>The first message sent to the address that matches, waited for a while (some e-mails leave in the
    /// background).</summary>
    public async Task<Message> WaitFor(string to, Func<Message, bool> match = null, int seconds = 20)
    {
      var until = DateTime.UtcNow.AddSeconds(seconds);
      while (DateTime.UtcNow < until)
      {
        lock (messages)
        {
          var found = messages.FirstOrDefault(m => m.To.Contains(to, StringComparer.OrdinalIgnoreCase) && (match == null || match(m)));
          if (found != null) return found;
        }
        await Task.Delay(100);
      }
      return null;
    }

    public int Count(string to)
    {
      lock (messages) return messages.Count(m => m.To.Contains(to, StringComparer.OrdinalIgnoreCase));
    }
  }
}
