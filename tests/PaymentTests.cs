using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>The shop's checkout: the payment page (api/payment/*), gift cards sold at a till, the payment methods and the
  /// gateways' stand-ins (which decline), their callbacks.</summary>
  [Collection("program")]
  public class PaymentTests
  {
    /// <summary>
    /// The merchant appears in the PayPal redirect checked in
    /// PayPalReturnsTheRedirectToPayPalForTheOrder.
    /// </summary>
    const string PayPalMerchant = "marchand@example.test";
    /// <summary>
    /// This number goes through to the gateways. ACardThatIsNotValidIsRefusedBeforeTheGateway
    /// changes its last digit, and that alone makes it invalid.
    /// </summary>
    const string Card = "4111 1111 1111 1111";

    readonly ProgramFixture program;
    public PaymentTests(ProgramFixture program) { this.program = program; }

    /// <summary>What every test of this file shares, made once per run through the program: an admin employee, the store,
    /// the payment settings, a product, customers with an account and gift cards sold at a till.</summary>
    class Shop
    {
      public HttpClient Admin;
      public int IdProduct;
      /// <summary>
      /// Thirty accounts, one per call to NextCustomer, so no two tests share a login or a cart.
      /// </summary>
      public string[] Customers;
      public string[] GiftCards;
      public SmtpCatcher Mail;
      /// <summary>
      /// Starts at -1 so the first increment gives index 0. Interlocked keeps concurrent calls on
      /// distinct customers. The 31st call throws.
      /// </summary>
      int _nextCustomer = -1;
      public string NextCustomer() => Customers[Interlocked.Increment(ref _nextCustomer)];
    }

    static Shop _shop;
    /// <summary>
    /// A semaphore rather than a lock, because the build awaits. A build that fails leaves _shop
    /// null, so the next test tries again.
    /// </summary>
    static readonly SemaphoreSlim ShopLock = new SemaphoreSlim(1, 1);

    async Task<Shop> TheShop()
    {
      await ShopLock.WaitAsync();
      try
      {
        if (_shop != null) return _shop;
        var shop = new Shop { Mail = new SmtpCatcher() };
        var username = Unique("pay");
        shop.Admin = await program.NewEmployeeClient(username, "pw-" + username);
        Assert.Equal("Boutique", (string)(await PostJson(shop.Admin, "admin/api/store/save", new { Name = "Boutique", IsDefault = true }))["Name"]);
        // These settings decide the methods offered, which
        // PaymentPageGivesTheMethodsOfTheSettingsTheTotalsAndTheGiftCards expects in order. Tests
        // that change one put it back.
        await SetSetting(shop.Admin, "_RequiredPaymentIfNotShipping", "True");
        await SetSetting(shop.Admin, "_PaymentInteractEmail", "paiement@example.test");
        await SetSetting(shop.Admin, "_AcceptPaymentNet30Days", "True");
        await SetSetting(shop.Admin, "_SezzelEnable", "True");
        await SetSetting(shop.Admin, "_MonerisEnable", "True");
        await SetSetting(shop.Admin, "PayPal", PayPalMerchant);
        await SetSetting(shop.Admin, "_PayPalPro", "{\"IsEnable\":true}");
        // Mail goes to the local catcher, which the tests wait on for confirmations.
        await SetSetting(shop.Admin, "_SMTP", $"{{\"Server\":\"127.0.0.1\",\"Port\":{shop.Mail.Port},\"From\":\"boutique@example.test\"}}");

        // As many customers as NextCustomer can hand out.
        var emails = Enumerable.Range(0, 30).Select(_ => Unique("payer") + "@example.test").ToArray();
        // The gift card and deposit products are made only if missing, since an earlier run may
        // have left them in the database.
        var output = program.RunOnProgramClasses(
          $"var product = new Pos.Shared.Product {{ Code = \"{Unique("MUG")}\", TitleFr = \"Tasse\", TitleEn = \"Mug\", Type = Pos.Shared.ProductType.NonInventoryProduct, Price = 20m }};\n" +
          "product.Save();\nConsole.WriteLine(\"product=\" + product.Id);\n" +
          "var gift = Pos.Shared.Product.Cache(Pos.Shared.Product.GiftCardCode);\n" +
          "if (gift == null) { gift = new Pos.Shared.Product { Code = Pos.Shared.Product.GiftCardCode, TitleFr = \"Carte-cadeau\", TitleEn = \"Gift card\", Type = Pos.Shared.ProductType.NonInventoryProduct }; gift.Save(); }\n" +
          "if (Pos.Shared.Product.SecurityDeposit == null) new Pos.Shared.Product { Code = Pos.Shared.Product.SecurityDepositCode, TitleFr = \"Dépôt\", TitleEn = \"Deposit\", Type = Pos.Shared.ProductType.NonInventoryProduct }.Save();\n" +
          string.Concat(emails.Select(e => $"{{ var c = new Pos.Shared.Customer {{ Email = \"{e}\", Name = \"Client Paiement\" }}; c.SetPassword(\"pw\"); c.Save(); }}\n")) +
          // gift cards sold at a till: one sale with a gift card line per card, activated by Transaction.Save
          "var sale = new Pos.Shared.Transaction();\nvar cards = new List<Oblelor.GiftCardInfo>();\n" +
          "foreach (var amount in new[] { 30m, 50m }) { sale.AddLine(gift, 1).UnitPrice = amount; cards.Add(new Oblelor.GiftCardInfo { Amount = amount }); }\n" +
          "sale.Payment.GiftToActivate = cards;\nsale.Payment.Set(Pos.Shared.PaymentMethod.Cash, 80m);\nsale.Save();\n" +
          "foreach (var card in cards) Console.WriteLine(\"card=\" + card.Number);\n");
        var product = Regex.Match(output, @"product=(\d+)");
        Assert.True(product.Success, output);
        shop.IdProduct = int.Parse(product.Groups[1].Value);
        shop.Customers = emails;
        shop.GiftCards = Regex.Matches(output, @"card=(\d+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        // Exactly two cards: [0] holds 30 $, [1] holds 50 $.
        Assert.True(shop.GiftCards.Length == 2, output);
        return _shop = shop;
      }
      finally { ShopLock.Release(); }
    }

    /// <summary>A customer logged in (api/login) with a cart of <paramref name="qty"/> products at 20 $ (api/add-to-cart);
    /// returns his client, his e-mail and the payment page.</summary>
    async Task<(HttpClient client, string email, JObject page)> CustomerWithCart(int qty = 2, CookieContainer cookies = null)
    {
      var shop = await TheShop();
      var email = shop.NextCustomer();
      // Cookies can be passed in so CallFrom can reuse this session from another address.
      var client = program.NewClient(cookies);
      Assert.True((bool)(await PostJson(client, "api/login", new { Email = email, Password = "pw" }))["IsLogged"]);
      // The count equals qty only because every customer starts with an empty cart.
      Assert.Equal(qty, (int)(await GetJson(client, $"api/add-to-cart?idProduct={shop.IdProduct}&qty={qty}"))["NbItems"]);
      var page = (JObject)await GetJson(client, "api/payment/get");
      // A null RedirectUrl means the page is payable and not sent elsewhere.
      Assert.True(page["RedirectUrl"] == null, page.ToString());
      return (client, email, page);
    }

    /// <summary>
    /// A new object on each read, so no test can alter another's card.
    /// </summary>
    static object CreditCard => new { Name = "Client Paiement", Number = Card, Month = "12", Year = "2031", Cvd = "123" };

    /// <summary>The order is still to pay: the payment page shows it again, with the same amount.</summary>
    static async Task AssertStillToPay(HttpClient client, JObject page)
    {
      var again = await GetJson(client, "api/payment/get");
      Assert.True(again["RedirectUrl"] == null, again.ToString());
      Assert.Equal((int)page["Order"]["Id"], (int)again["Order"]["Id"]);
      // Still to pay means the same order and the same amount, with nothing taken.
      Assert.Equal((decimal)page["TotalToPaid"], (decimal)again["TotalToPaid"]);
    }

    [Fact]
    public async Task PaymentPageGivesTheMethodsOfTheSettingsTheTotalsAndTheGiftCards()
    {
      // With _FirstData on, BamboraOnline leads the card gateways. The setting is turned off
      // below, so tests that need it set it themselves.
      await SetSetting((await TheShop()).Admin, "_FirstData", "{\"Enable\":true,\"MerchantId\":300200100,\"PaymentsApiKey\":\"0123456789abcdef0123456789abcdef\"}");
      var (client, _, page) = await CustomerWithCart();
      // 2 x 20 $ with the Quebec taxes (5 % and 9.975 %)
      Assert.Equal(45.99m, (decimal)page["Total"]);
      Assert.Equal(45.99m, (decimal)page["TotalToPaid"]);
      // Bambora is offered before Moneris (one card gateway only); Square is off
      Assert.Equal(new[] { "BamboraOnline", "PayPalPro", "PayPal", "InteracTransfer", "Sezzle", "Net30Days" },
        page["PaymentMethods"].Select(m => (string)m["PaymentMethod"]));
      Assert.True((bool)page["DisplayGiftCard"]);

      await SetSetting(_shop.Admin, "_FirstData", "{\"Enable\":false}");
      page = (JObject)await GetJson(client, "api/payment/get");
      Assert.Equal("MonerisOnline", (string)page["PaymentMethods"][0]["PaymentMethod"]);
    }

    /// <summary>Saves the transport schedules and a store that ships by mail, runs the test, then disables the store and
    /// goes back to the default schedule.</summary>
    async Task WithShippingSchedules(object[] schedules, Func<Task> test)
    {
      var shop = await TheShop();
      // The saved store is kept so it can be posted back disabled.
      var store = await PostJson(shop.Admin, "admin/api/store/save", new { Name = Unique("Envoi"), Enable = true, VisibleOnline = true, ShipByMail = true });
      try
      {
        await Post(shop.Admin, "admin/api/transport-schedule/save", schedules);
        await test();
      }
      finally
      {
        store["Enable"] = false;
        await Post(shop.Admin, "admin/api/store/save", store);
        await Post(shop.Admin, "admin/api/transport-schedule/save", new object[0]);
      }
    }

    [Fact]
    public Task APreparationFeeIsWaivedOverItsThresholdWhenTheOtherScheduleHasNone() => WithShippingSchedules(new object[] {
      new { Id = 1, ShippedCanBe = true, ShippedPreparationFee = 5m, ShippedPreparationFree = 30m }, new { Id = 2, ShippedCanBe = true } }, async () =>
    {
      // 2 x 20 $ shipped, over the 30 $ of the preparation fee: no fee (5 $ and its taxes)
      var (_, _, page) = await CustomerWithCart();
      // 40 $ is over the 30 $ threshold, so the total is the same as with no shipping.
      Assert.Equal(45.99m, (decimal)page["Total"]);
    });

    [Fact]
    public async Task AShippingPromoCodeOfOneCustomerLeavesTheFreeShippingThresholdOfTheNextOne()
    {
      // free shipping from 30 $ with a code: no handler saves a promotion, so the program's classes do, then a restart
      var code = Unique("port");
      program.RunOnProgramClasses($"new Pos.Shared.Promotion {{ Template = Pos.Shared.Promotion.TemplateType.Shipping, ApplyToEveryone = true, " +
        $"PromoCode = \"{code}\", ConditionTotal = 30m, InfoValidFrom = DateTime.Today.AddDays(-1) }}.Save();", mustSucceed: true);
      // on a machine busy with other runs, a start now and then finds nothing answering: once more then
      try { program.Restart(); } catch (Exception) { program.Restart(); }
      // no option common to both schedules: the last one applies, 10 $ of shipping under 100 $
      await WithShippingSchedules(new object[] { new { Id = 1, InStoreCanBePickup = true }, new { Id = 2, ShippedCanBe = true, ShippedFee = 10m, ShippedFree = 100m } }, async () =>
      {
        var (first, _, _) = await CustomerWithCart();
        await Get(first, "ajax/CartUpdate.ashx?action=promo&value=" + code);
        // With the code, 40 $ is over the code's 30 $, so no shipping is charged.
        Assert.Equal(45.99m, (decimal)(await GetJson(first, "api/payment/get"))["Total"]);
        // the next customer, without the code, pays the shipping and its taxes
        var (_, _, page) = await CustomerWithCart();
        // (40 + 10) x 1.14975 = 57.4875, rounded to 57.49.
        Assert.Equal(57.49m, (decimal)page["Total"]);
      });
    }

    [Fact]
    public async Task GiftCardSoldAtATillIsAppliedOnceThenRemoved()
    {
      var (client, _, page) = await CustomerWithCart();
      var number = (await TheShop()).GiftCards[0];
      var added = await GetJson(client, "api/payment/add-gift-card?number=" + number);
      Assert.Equal(number, (string)added["GiftCards"].Single()["Number"]);
      Assert.Equal(30m, (decimal)added["GiftCards"].Single()["Amount"]);
      // 45.99 - 30 = 15.99 left to pay.
      Assert.Equal(45.99m - 30m, (decimal)added["TotalToPaid"]);
      Assert.Equal("GiftCardAlreadyAdded", (string)(await GetJson(client, "api/payment/add-gift-card?number=" + number))["ErrorMessageCode"]);

      var removed = await GetJson(client, "api/payment/remove-gift-card?number=" + number);
      // After the last card is removed, GiftCards may be absent rather than empty.
      Assert.Empty(removed["GiftCards"]?.Children() ?? Enumerable.Empty<JToken>());
      Assert.Equal(45.99m, (decimal)removed["TotalToPaid"]);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task UnknownOrMalformedGiftCardNumberIsRefused()
    {
      var (client, _, _) = await CustomerWithCart();
      // Each case has its own code: a number that is well formed but unknown, one too short, and
      // none at all.
      Assert.Equal("GiftCardDoNotExist", (string)(await GetJson(client, "api/payment/add-gift-card?number=20800000001"))["ErrorMessageCode"]);
      Assert.Equal("GiftCardNumberInvalid", (string)(await GetJson(client, "api/payment/add-gift-card?number=12345"))["ErrorMessageCode"]);
      Assert.Equal("NumberNotSpecified", (string)(await GetJson(client, "api/payment/add-gift-card?number="))["ErrorMessageCode"]);
    }

    /// <summary>A call from another loopback address (the rate limits count per address), over HTTP/1.0, with the cookies
    /// of a client; returns the JSON answer.</summary>
    async Task<JObject> CallFrom(string address, string path, object body = null, CookieContainer cookies = null)
    {
      // Bound to the given loopback address with any local port, so the program sees a caller
      // other than 127.0.0.1.
      using (var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
      {
        await tcp.ConnectAsync(IPAddress.Loopback, program.Port);
        var stream = tcp.GetStream();
        var content = body == null ? new byte[0] : Encoding.UTF8.GetBytes(JToken.FromObject(body).ToString());
        var cookie = cookies?.GetCookieHeader(new Uri($"http://127.0.0.1:{program.Port}/"));
        // HTTP/1.0 without keep-alive makes the server close the connection after answering, and
        // that is what lets ReadToEndAsync return.
        var head = Encoding.ASCII.GetBytes($"{(body == null ? "GET" : "POST")} /{path} HTTP/1.0\r\nHost: 127.0.0.1\r\n" +
          (string.IsNullOrEmpty(cookie) ? "" : $"Cookie: {cookie}\r\n") +
          (body == null ? "" : $"Content-Type: application/json\r\nContent-Length: {content.Length}\r\n") + "\r\n");
        await stream.WriteAsync(head, 0, head.Length);
        await stream.WriteAsync(content, 0, content.Length);
        var answer = await new StreamReader(stream).ReadToEndAsync();
        // The JSON body starts after the blank line that ends the headers.
        return JObject.Parse(answer.Substring(answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
      }
    }

    static string OtherAddress()
    {
      var random = new Random();
      return $"127.{random.Next(1, 255)}.{random.Next(0, 255)}.{random.Next(2, 255)}";
    }

    [Fact]
    public async Task FiveRefusedGiftCardNumbersBlockTheAddressForAnHourEvenForARealCard()
    {
      var shop = await TheShop();
      var address = OtherAddress();
      // Five different unknown numbers from the same address.
      for (int i = 0; i < 5; i++)
        Assert.Equal("GiftCardDoNotExist", (string)(await CallFrom(address, "api/payment/add-gift-card?number=2089999000" + i))["ErrorMessageCode"]);
      // The sixth attempt is refused as Blocked even though the card exists.
      Assert.Equal("Blocked", (string)(await CallFrom(address, "api/payment/add-gift-card?number=" + shop.GiftCards[0]))["ErrorMessageCode"]);
    }

    [Theory]
    [InlineData("InteracTransfer")]
    [InlineData("Net30Days")]
    public async Task InteracAndNet30DaysConfirmTheOrderAndMailTheConfirmation(string method)
    {
      var (client, email, _) = await CustomerWithCart();
      var done = await PostJson(client, "api/payment/complete", new { PaymentMethod = method });
      Assert.Equal("/fr/Confirmation.aspx", (string)done["RedirectUrl"]);
      // the cart is done: the next payment page is the one of a new, empty cart
      Assert.Equal("/fr/POS_Sommaire.aspx", (string)(await GetJson(client, "api/payment/get"))["RedirectUrl"]);
      // Mail is sent apart from the answer, so this waits up to a minute for it.
      Assert.True(await _shop.Mail.WaitFor(email, seconds: 60) != null, "no confirmation mailed to " + email);
    }

    [Fact]
    public async Task AVisitorWhoFillsHisCartThenLogsInPaysTheCartAsTheCustomer()
    {
      var shop = await TheShop();
      var client = program.NewClient();
      // One item added before login must still be in the cart once the visitor logs in as a
      // customer.
      Assert.Equal(1, (int)(await GetJson(client, $"api/add-to-cart?idProduct={shop.IdProduct}"))["NbItems"]);
      Assert.True((bool)(await PostJson(client, "api/login", new { Email = shop.NextCustomer(), Password = "pw" }))["IsLogged"]);
      var page = await GetJson(client, "api/payment/get");
      Assert.True(page["RedirectUrl"] == null, page.ToString());
      Assert.Equal(1, (int)(await GetJson(client, "api/cart-info"))["NbItems"]);
    }

    [Fact]
    public async Task ANoteATillAddsWithAnEmailReachesTheCustomerInHisOrdersEmail()
    {
      var shop = await TheShop();
      var (_, email, page) = await CustomerWithCart(1);
      var pin = Unique("pin");
      // The PIN is the new employee's password, used to log the till in.
      await Post(shop.Admin, "admin/employe/create", new { Username = Unique("caisse"), Password = pin, Permissions = (int)Pos.Shared.Permission.PointOfSale });
      var note = Unique("prete");
      using (var till = new TillTests.Till(program.WebSocketPort))
      {
        till.LogIn(pin);
        // A null Error means the till's request was accepted.
        Assert.Null(till.Request(Pos.Shared.ObjectType.MessageOrNoteAdd, new Pos.Shared.MessageOrNoteAdd {
          IdInternetOrder = (int)page["Order"]["Id"], Text = note, Employee = "Caisse", IsVisibleToCustomer = true, SendEmail = true }).Error);
      }
      Assert.NotNull(await shop.Mail.WaitFor(email, m => m.Body.Contains(note)));
    }

    [Fact]
    public async Task InteracInstructionGivesTheAddressTheAmountAndTheOrderAndTheMailSubjectReadsAsWords()
    {
      var (client, email, page) = await CustomerWithCart();
      // The order appears as "C" followed by its id in the instruction and in the subject.
      var order = "C" + (int)page["Order"]["Id"];
      var interac = page["PaymentMethods"].Single(m => (string)m["PaymentMethod"] == "InteracTransfer");
      Assert.Equal("Virement Interac", (string)interac["Label"]);
      Assert.Equal($"Envoyez un virement Interac à paiement@example.test au montant de 45,99 $, avec le numéro de commande {order} en message.",
        (string)interac["MoreInformation"]);
      await PostJson(client, "api/payment/complete", new { PaymentMethod = "InteracTransfer" });
      Assert.Equal($"Commande {order} Reçue", (await _shop.Mail.WaitFor(email, seconds: 60))?.Subject);
    }

    [Fact]
    public async Task PayPalReturnsTheRedirectToPayPalForTheOrder()
    {
      var (client, _, page) = await CustomerWithCart();
      var url = (string)(await PostJson(client, "api/payment/complete", new { PaymentMethod = "PayPal" }))["RedirectUrl"];
      // The amount uses the invariant culture: 45.99, never 45,99.
      Assert.StartsWith("https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=" + PayPalMerchant + "&amount=" +
        ((decimal)page["TotalToPaid"]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "&", url);
      Assert.Contains("&invoice=" + (int)page["Order"]["Id"] + "&currency_code=CAD", url);
      Assert.EndsWith($"&return=http://127.0.0.1:{program.Port}/fr/Confirmation.aspx", url);
    }

    [Fact]
    public async Task PayPalRedirectsAlsoWhenTheApiPasswordIsSet()
    {
      await TheShop();
      await SetSetting(_shop.Admin, "_PayPalApiPassword", "api-secret");
      try
      {
        var (client, _, _) = await CustomerWithCart();
        var url = (string)(await PostJson(client, "api/payment/complete", new { PaymentMethod = "PayPal" }))["RedirectUrl"];
        Assert.StartsWith("https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business=" + PayPalMerchant, url);
      }
      finally { await SetSetting(_shop.Admin, "_PayPalApiPassword", ""); }
    }

    [Fact]
    public async Task Net30DaysTurnedOffIsRefusedAndTheOrderStaysUnpaid()
    {
      await TheShop();
      await SetSetting(_shop.Admin, "_AcceptPaymentNet30Days", "False");
      try
      {
        var (client, _, page) = await CustomerWithCart();
        var answer = await PostJson(client, "api/payment/complete", new { PaymentMethod = "Net30Days" });
        Assert.False((bool)answer["Success"], answer.ToString());
        await AssertStillToPay(client, page);
      }
      finally { await SetSetting(_shop.Admin, "_AcceptPaymentNet30Days", "True"); }
    }

    [Theory]
    [InlineData("BamboraOnline", "PaymentDeclined")]
    [InlineData("MonerisOnline", null)]
    [InlineData("Square", null)]
    [InlineData("PayPalPro", null)]
    public async Task CardGatewaysReportTheDeclineAndLeaveTheOrderUnpaid(string method, string code)
    {
      await TheShop();
      // This is set again here because
      // PaymentPageGivesTheMethodsOfTheSettingsTheTotalsAndTheGiftCards turns it off.
      await SetSetting(_shop.Admin, "_FirstData", "{\"Enable\":true,\"MerchantId\":300200100,\"PaymentsApiKey\":\"0123456789abcdef0123456789abcdef\"}");
      var (client, _, page) = await CustomerWithCart();
      var answer = await PostJson(client, "api/payment/complete", new { PaymentMethod = method, Card = CreditCard });
      Assert.False((bool)answer["Success"], answer.ToString());
      Assert.Equal(code, (string)answer["ErrorMessageCode"]);
      Assert.Matches("(?i)declin|not available", (string)answer["Message"]);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task ACardThatIsNotValidIsRefusedBeforeTheGateway()
    {
      var (client, _, page) = await CustomerWithCart();
      var answer = await PostJson(client, "api/payment/complete", new { PaymentMethod = "MonerisOnline", Card = new { Name = "Client Paiement", Number = "4111 1111 1111 1112", Month = "12", Year = "2031", Cvd = "123" } });
      Assert.Equal("CreditCardNumberInvalid", (string)answer["ErrorMessageCode"]);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task FiveDeclinedPaymentsBlockTheAddressTheOrderAndTheCustomer()
    {
      var cookies = new CookieContainer();
      var (client, _, page) = await CustomerWithCart(cookies: cookies);
      var address = OtherAddress();
      for (int i = 0; i < 5; i++)
        Assert.Equal("Erreur de paiement : DECLINED", (string)(await CallFrom(address, "api/payment/complete", new { PaymentMethod = "MonerisOnline", Card = CreditCard }, cookies))["Message"]);
      // After five declines even Interac, which needs no gateway, is refused from that address.
      Assert.Equal("Blocked", (string)(await CallFrom(address, "api/payment/complete", new { PaymentMethod = "InteracTransfer" }, cookies))["ErrorMessageCode"]);
      // the order and the customer are blocked from any address
      Assert.Equal("Blocked", (string)(await PostJson(client, "api/payment/complete", new { PaymentMethod = "InteracTransfer" }))["ErrorMessageCode"]);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task BraintreeReportsTheDeclineAndLeavesTheOrderUnpaid()
    {
      var (client, _, page) = await CustomerWithCart();
      var answer = await GetJson(client, "Api/BrainTreeCallback?clienttoken=" + Unique("nonce"));
      Assert.Equal("Processor Declined", (string)answer["Error"]);
      await AssertStillToPay(client, page);
    }

    [Theory]
    [InlineData("Sezzle", false)]
    [InlineData("BamboraOnline", true)]
    public async Task SezzleAnd3DSecureCallTheServiceAndReportThatItCannotBeReached(string method, bool secure3D)
    {
      await TheShop();
      // Secure3D switches Bambora to its 3-D Secure path, which calls a service that cannot be
      // reached here.
      await SetSetting(_shop.Admin, "_FirstData", "{\"Enable\":true,\"MerchantId\":300200100,\"PaymentsApiKey\":\"0123456789abcdef0123456789abcdef\",\"Secure3D\":" + (secure3D ? "true" : "false") + "}");
      var (client, _, page) = await CustomerWithCart();
      var answer = await PostJson(client, "api/payment/complete", new { PaymentMethod = method, Card = CreditCard });
      Assert.False((bool)answer["Success"], answer.ToString());
      Assert.Matches("(?i)NameResolution|ConnectFailure|resolve|connect|timed? ?out", (string)answer["Message"]);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task Bambora3DSecureGivesTheChallengePageToGoToAndTheDeclineMessageOfTheService()
    {
      // a local server that answers as Bambora does: the card's token; a 3-D Secure challenge (302, the page in the JSON
      // body) for 10 $, a decline (402) for any other amount
      var port = ProgramFixture.FreePort();
      var bambora = new HttpListener();
      bambora.Prefixes.Add($"http://127.0.0.1:{port}/");
      bambora.Start();
      // The loop runs until Stop in the finally block; the discarded task then ends on the
      // exception Stop raises in GetContextAsync.
      _ = Task.Run(async () =>
      {
        while (bambora.IsListening)
        {
          var context = await bambora.GetContextAsync();
          var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
          // Token requests get a token; any other request is judged by its amount.
          var (status, answer) = context.Request.Url.AbsolutePath.EndsWith("/tokens") ? (200, (object)new { token = "tok-1" })
            : (decimal)request["amount"] == 10m ? (302, (object)new { contents = Uri.EscapeDataString("<html>3-D Secure challenge</html>"), links = new[] { new { rel = "continue", href = "https://bank.example/continue", method = "post" } } })
            : (402, (object)new { code = 7, category = 1, message = "DECLINE", reference = "1" });
          var body = Encoding.UTF8.GetBytes(JToken.FromObject(answer).ToString());
          context.Response.StatusCode = status;
          context.Response.ContentType = "application/json";
          context.Response.OutputStream.Write(body, 0, body.Length);
          context.Response.Close();
        }
      });
      try
      {
        var output = program.RunOnProgramClasses(
          // the program's classes keep their files in the application's App_Data: the run's, not csharp's
          $"((AppDomainSetup)typeof(AppDomain).GetProperty(\"SetupInformationNoCopy\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain)).ApplicationBase = @\"{Path.Combine(program.RunDir, "app")}/\";\n" +
          $"class LocalBambora : Oblelor.IHttpPost {{ public T Post<T>(string url, object request, System.Collections.Specialized.NameValueCollection headers = null) => new Oblelor.WebPostHelper(\"http://127.0.0.1:{port}\").Post<T>(new Uri(url).PathAndQuery, request, headers); }}\n" +
          $"var customer = new Pos.Shared.Customer {{ Email = \"{Unique("carte")}@example.test\", Name = \"Client Paiement\" }};\ncustomer.Save();\n" +
          "var order = new Pos.Shared.InternetOrder { IdCustomer = customer.Id };\n" +
          "var card = new WebSite.Gateway.CreditCard(\"Client Paiement\", \"" + Card + "\", \"2031\", \"12\", \"123\");\n" +
          "var gateway = new WebSite.Gateway.Bambora.Bambora3dSecure(new WebSite.Gateway.Bambora.BamboraSettings { Enable = true, MerchantId = 300200100, " +
          "PaymentsApiKey = \"0123456789abcdef0123456789abcdef\", Secure3D = true, UrlRedirectAfterPayment = \"http://127.0.0.1/gateway/bambora\" }) { HttpPost = new LocalBambora() };\n" +
          "Console.WriteLine(\"redirect=\" + gateway.Payment(order, card, 10m).RedirectUrl);\n" +
          "try { gateway.Payment(order, card, 20m); } catch (Exception e) { Console.WriteLine(\"declined=\" + e.Message); }\n");
        var redirect = Regex.Match(output, @"redirect=(/api/bambora/3dsecure\?tag=\w+)");
        Assert.True(redirect.Success, output);
        // The challenge page is served back by the program, unescaped, at the tag it was given.
        Assert.Equal("<html>3-D Secure challenge</html>", await Get(program.Http, redirect.Groups[1].Value.TrimStart('/')));
        // The "\n" checks that the exception's message is exactly DECLINE.
        Assert.Contains("declined=DECLINE\n", output);
      }
      finally { bambora.Stop(); }
    }

    [Fact]
    public async Task SquareCallbackWithAReferenceThatDoesNotMatchIsRefused()
    {
      var (client, _, page) = await CustomerWithCart();
      // A made-up transaction for this order must give an error status and no redirect.
      var response = await client.GetAsync($"gateway/square/callback?referenceId=W{(int)page["Order"]["Id"]}&transactionId={Unique("sq")}");
      Assert.True((int)response.StatusCode >= 400, response.StatusCode.ToString());
      Assert.Null(response.Headers.Location);
      await AssertStillToPay(client, page);
    }

    [Fact]
    public async Task OrderPaidEntirelyByGiftCardIsConfirmedWithoutGatewayAndTheCardKeepsTheRest()
    {
      var (client, email, _) = await CustomerWithCart();
      var number = (await TheShop()).GiftCards[1];
      var added = await GetJson(client, "api/payment/add-gift-card?number=" + number);
      // 50 $ covers 45.99 $, so adding the card alone confirms the order.
      Assert.Equal("/fr/Confirmation.aspx", (string)added["RedirectUrl"]);
      Assert.True(await _shop.Mail.WaitFor(email, seconds: 60) != null, "no confirmation mailed to " + email);

      // 50 $ - 45.99 $ are left on the card for the next order
      var (next, _, _) = await CustomerWithCart(1);
      var rest = await GetJson(next, "api/payment/add-gift-card?number=" + number);
      // 50 - 45.99 = 4.01 left on the card.
      Assert.Equal(50m - 45.99m, (decimal)rest["GiftCards"].Single()["Amount"]);
    }
  }
}
