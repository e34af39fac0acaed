using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>The e-mails of the site (WebSite.SendEmail) sent to a local SMTP catcher set in the settings (_SMTP).</summary>
  [Collection("program")]
  public class EmailTests
  {
    /// <summary>
    /// One catcher serves every test of the class, so each test waits for mail by a recipient
    /// address of its own, made with Unique.
    /// </summary>
    static readonly SmtpCatcher Catcher = new SmtpCatcher();
    const string Shop = "boutique@example.test";
    readonly ProgramFixture program;
    public EmailTests(ProgramFixture program) { this.program = program; }

    /// <summary>An admin's client, with the SMTP setting on the catcher (port given) and the shop's address set.</summary>
    async Task<HttpClient> Admin(int? smtpPort = null)
    {
      var client = await program.NewEmployeeClient(Unique("mail"), "mail-pw");
      // The SMTP and e-mail settings belong to the whole site, so every test sets them again
      // rather than count on another test's.
      await SetSmtp(client, smtpPort ?? Catcher.Port);
      await SetSetting(client, "Email", Shop);
      return client;
    }

    static Task SetSmtp(HttpClient admin, int port) => SetSetting(admin, "_SMTP", new { Server = "127.0.0.1", Port = port });

    /// <summary>A customer made as a visitor makes one: by subscribing to the newsletter.</summary>
    async Task<string> Customer(string name)
    {
      var email = Unique("client") + "@example.test";
      // A new address answers Added true; the same address a second time does not (see the welcome
      // test).
      var answer = JObject.Parse(await (await program.Http.PostAsync("api/newsletter", Json(new { Email = email, Name = name }))).Content.ReadAsStringAsync());
      Assert.True((bool)answer["Added"], answer.ToString());
      return email;
    }

    [Fact]
    public async Task LostPasswordMailsAKnownCustomerTheLinkToANewPassword()
    {
      // Called only for the settings it puts on the site.
      await Admin();
      var email = await Customer(null); // a customer known by his e-mail alone

      var answer = JObject.Parse(await program.Http.GetStringAsync("Api/LostPassword?email=" + email));
      Assert.True((bool)answer["EmailSent"], answer.ToString());
      var mail = await Catcher.WaitFor(email, m => m.Subject == "Mot de passe");
      Assert.NotNull(mail);
      Assert.Equal(Shop, mail.From);
      // the body is the site's e-mail page for that customer, its links made absolute
      Assert.Contains($"<a href=\"http://127.0.0.1:{program.Port}/fr/Account.aspx\">", mail.Body);
      Assert.DoesNotContain("<title>", mail.Body.Substring(mail.Body.IndexOf("<body>", StringComparison.Ordinal)));

      var unknown = Unique("nobody") + "@example.test";
      answer = JObject.Parse(await program.Http.GetStringAsync("Api/LostPassword?email=" + unknown));
      // EmailSent may be absent for an unknown address; absent counts as false.
      Assert.False((bool?)answer["EmailSent"] ?? false);
      Assert.Contains(unknown, (string)answer["EmailError"]);
    }

    [Fact]
    public async Task NewsletterAddsTheSubscriberOnceAndSendsTheWelcomeEmail()
    {
      var admin = await Admin();
      // Id 3 is the welcome communication. From the mail that comes back, {0} gives the whole name
      // ("Bienvenue Paul Gagnon") and {2} the first name ("Merci Paul").
      var welcome = new { Id = 3, Enable = true, TitleFr = "Bienvenue {0}", HtmlFr = "Merci {2}, voici <a href=\"/fr/\">la boutique</a>." };
      Assert.Equal("true", await (await admin.PostAsync("admin/api/communication/save", Json(welcome))).Content.ReadAsStringAsync());

      var email = await Customer("Paul Gagnon");
      var mail = await Catcher.WaitFor(email, m => m.Subject == "Bienvenue Paul Gagnon");
      Assert.NotNull(mail);
      Assert.Contains($"Merci Paul, voici <a href=\"http://127.0.0.1:{program.Port}/fr/\">la boutique</a>.", mail.Body);

      var again = JObject.Parse(await (await program.Http.PostAsync("api/newsletter", Json(new { Email = email }))).Content.ReadAsStringAsync());
      Assert.False((bool?)again["Added"] ?? false);
      var invalid = JObject.Parse(await (await program.Http.PostAsync("api/newsletter", Json(new { Email = "pas-une-adresse" }))).Content.ReadAsStringAsync());
      Assert.True((bool)invalid["Error"]);
      // Gives a second welcome mail, if one were sent, time to reach the catcher before the count.
      await Task.Delay(1000);
      Assert.Equal(1, Catcher.Count(email));
    }

    [Fact]
    public async Task TheAbandonedCartItemMailsTheCustomerBackToHisCartOnceItsHoursHavePassed()
    {
      var admin = await Admin();
      Assert.Equal("true", await (await admin.PostAsync("admin/api/communication/save", Json(new { Id = 12, Enable = true }))).Content.ReadAsStringAsync());
      var email = Unique("panier") + "@example.test";
      var idProduct = program.CreateCustomerAndProduct(email, "Noé Panier", "panier-pw");
      var client = program.NewClient();
      Assert.Contains("\"IsLogged\":true", await (await client.PostAsync("api/login", Json(new { Email = email, Password = "panier-pw" }))).Content.ReadAsStringAsync());

      // the cart is abandoned at once (0 hours), so the item is due at the scheduler's next look at the queue
      await SetSetting(admin, "_AbandonCartNbHours", "0");
      try
      {
        await client.GetStringAsync("api/add-to-cart?idProduct=" + idProduct);
        // The scheduler sends this mail, not the request, so the wait is longer than the default.
        var mail = await Catcher.WaitFor(email, seconds: 30);
        Assert.NotNull(mail);
        Assert.Equal("Avez-vous oublié quelque chose? Noé Panier", mail.Subject);
        Assert.Contains($"<a href='http://127.0.0.1:{program.Port}/fr/POS_Sommaire.aspx'>votre panier d&rsquo;achat</a>", mail.Body);
      }
      finally { await admin.GetStringAsync("admin/api/setting?key=_AbandonCartNbHours&value=24"); }
    }

    [Fact]
    public async Task ContactFormSendsTheUploadedFileToTheShopAndRefusesOneOutsideTheUploads()
    {
      await Admin();
      var fileName = Unique("plan-") + ".txt";
      var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("Plan de la cuisine")), "file", fileName } };
      var uploaded = JObject.Parse(await (await program.Http.PostAsync("api/upload-image?context=contact", form)).Content.ReadAsStringAsync());
      var url = (string)Assert.Single(uploaded["FilesUrl"]);
      Assert.Equal("/upload/files/contact/" + fileName, url);
      Assert.True(File.Exists(Path.Combine(program.RunDir, "app", "upload", "files", "contact", fileName)));

      var visitor = Unique("visiteur") + "@example.test";
      var subject = Unique("Soumission ");
      var sent = await program.Http.PostAsync("api/send-email", Json(new {
        firstname = "Anne", lastname = "Roy", email = visitor, subject, message = "Pouvez-vous regarder ce plan?", filenames = new[] { url } }));
      Assert.Equal("true", await sent.Content.ReadAsStringAsync());
      var mail = await Catcher.WaitFor(Shop, m => m.Subject == subject);
      Assert.NotNull(mail);
      Assert.Equal(visitor, mail.From);
      Assert.Equal(visitor, mail.Header("Reply-To"));
      Assert.Contains("Anne Roy (" + visitor + ") Pouvez-vous regarder ce plan?", mail.Data);
      Assert.Contains("filename=" + fileName, mail.Data);
      Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Plan de la cuisine")), mail.Data);

      // Both paths are outside the uploads; the second starts with the upload folder and climbs
      // out with "..". Each must answer 400 with the path in the error.
      foreach (var outside in new[] { "/Web.config", "/upload/files/../Web.config" })
      {
        var refused = await program.Http.PostAsync("api/send-email", Json(new { email = visitor, subject = "Config", message = "-", filenames = new[] { outside } }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("File invalid " + outside, (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["Error"]);
      }
    }

    [Fact]
    public async Task TestEmailReportsTheSmtpResultAndAWrongPortItsError()
    {
      var admin = await Admin();
      var to = Unique("test") + "@example.test";
      var result = JObject.Parse(await admin.GetStringAsync("admin/api/send-test-email-to?email=" + to));
      Assert.Equal(1, (int)result["Status"]);
      Assert.Null(result["Error"]);
      Assert.Equal("127.0.0.1", (string)result["SmtpServer"]);
      var mail = await Catcher.WaitFor(to);
      Assert.NotNull(mail);
      Assert.Equal((string)result["Title"], mail.Subject);

      // Port 0 lets the system pick a free port. Stopping the listener at once leaves a port where
      // a connection is refused.
      var closed = new TcpListener(IPAddress.Loopback, 0);
      closed.Start();
      var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
      closed.Stop();
      await SetSmtp(admin, closedPort);
      try
      {
        result = JObject.Parse(await admin.GetStringAsync("admin/api/send-test-email-to?email=" + to));
        Assert.Equal(-14, (int)result["Status"]); // ErrorCannotConnectToServer
        Assert.Contains("refused", (string)result["Error"], StringComparison.OrdinalIgnoreCase);
      }
      finally { await SetSmtp(admin, Catcher.Port); }
    }

    [Fact]
    public async Task EmailLogsListTheEmailsSentAndTheirErrors()
    {
      var admin = await Admin();
      var email = await Customer("Luc Martel");
      Assert.True((bool)JObject.Parse(await program.Http.GetStringAsync("Api/LostPassword?email=" + email))["EmailSent"]);
      // Port 1 makes the test e-mail fail, so the logs hold an entry with an error.
      await SetSmtp(admin, 1);
      var failed = Unique("failed") + "@example.test";
      try { await admin.GetStringAsync("admin/api/send-test-email-to?email=" + failed); }
      finally { await SetSmtp(admin, Catcher.Port); }

      var logs = JArray.Parse(await admin.GetStringAsync("admin/api/email/logs"));
      // (the welcome e-mail may be there too, when another test enabled it)
      var sent = Assert.Single(logs, l => ((string)l["SendTo"]).Contains(email) && (string)l["Title"] == "Mot de passe");
      Assert.Equal(1, (int)sent["Status"]);
      Assert.Equal("127.0.0.1", (string)sent["SmtpServer"]);
      Assert.Contains(Shop, (string)sent["SendFrom"]);
      var error = Assert.Single(logs, l => (string)l["SendTo"] == failed);
      Assert.NotEqual(1, (int)error["Status"]);
      Assert.False(string.IsNullOrEmpty((string)error["Error"]));
      // newest first
      Assert.True(logs.IndexOf(error) < logs.IndexOf(sent));
    }
  }
}
