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
  /// <summary>Logins and sessions: the back office (admin-login, permissions), the tills' password lookup, the shop's
  /// customer (api/login, cart, wishlist).</summary>
  [Collection("program")]
  public class SessionTests
  {
    readonly ProgramFixture program;
    public SessionTests(ProgramFixture program) { this.program = program; }

    /// <summary>
    /// The code a refusal carries. Successful answers are not JSON objects, so this is only used on
    /// refusals.
    /// </summary>
    static string ErrorCode(string json) => (string)JObject.Parse(json)["ErrorMessageCode"];

    Task<HttpClient> LoggedInEmployee(string permissions = null)
    {
      var username = Unique("emp");
      return program.NewEmployeeClient(username, "pw-" + username, permissions);
    }

    /// <summary>admin-login posted from another loopback address (the rate limiter counts per address), over HTTP/1.0.</summary>
    async Task<string> AdminLoginFrom(string address, string username, string password)
    {
      // Bound to the given address, port 0 for any. Every 127.x.y.z address is loopback, so the
      // server sees a distinct client address.
      using (var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(address), 0)))
      {
        await tcp.ConnectAsync(IPAddress.Loopback, program.Port);
        var stream = tcp.GetStream();
        var body = Encoding.UTF8.GetBytes(JToken.FromObject(new { Username = username, Password = password }).ToString());
        // HTTP/1.0 makes the server close the connection after its answer, which lets
        // ReadToEndAsync finish.
        var head = Encoding.ASCII.GetBytes($"POST /admin-login HTTP/1.0\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n\r\n");
        await stream.WriteAsync(head, 0, head.Length);
        await stream.WriteAsync(body, 0, body.Length);
        var answer = await new StreamReader(stream).ReadToEndAsync();
        // The body follows the blank line that ends the headers.
        return answer.Substring(answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
      }
    }

    [Fact]
    public async Task AdminLoginTakesTheRightPasswordAndRefusesAWrongOneOrAnUnknownEmployee()
    {
      var username = Unique("emp");
      program.CreateEmployee(username, "right-pw");
      var client = program.NewClient();
      Assert.Equal("PasswordMissMatch", ErrorCode(await Post(client, "admin-login", new { Username = username, Password = "wrong-pw" })));
      // An unknown username gets the same code as a wrong password.
      Assert.Equal("PasswordMissMatch", ErrorCode(await Post(client, "admin-login", new { Username = Unique("nobody"), Password = "right-pw" })));
      Assert.Equal("EmployeeNotConnected", ErrorCode(await Get(client, "admin/api/employees")));
      Assert.Equal("true", await Post(client, "admin-login", new { Username = username, Password = "right-pw" }));
      Assert.Contains(JArray.Parse(await Get(client, "admin/api/employees")), e => (string)e["Username"] == username);
    }

    [Fact]
    public async Task TooManyWrongPasswordsFromOneAddressBlockItEvenWithTheRightOne()
    {
      var username = Unique("emp");
      program.CreateEmployee(username, "right-pw");
      var random = new Random();
      // A random address keeps this test's count of wrong passwords apart from other callers. The
      // last octet, 2 to 254, is never 1, so it is never 127.0.0.1.
      var address = $"127.{random.Next(1, 255)}.{random.Next(0, 255)}.{random.Next(2, 255)}";
      for (int i = 0; i < 10; i++)
        Assert.Equal("PasswordMissMatch", ErrorCode(await AdminLoginFrom(address, username, "wrong-pw")));
      // The 11th try is refused even with the right password.
      Assert.Equal("BlockedTooManyTried", ErrorCode(await AdminLoginFrom(address, username, "right-pw")));
      // another address is not blocked
      Assert.Equal("true", await Post(program.NewClient(), "admin-login", new { Username = username, Password = "right-pw" }));
    }

    [Fact]
    public async Task LoggedInEmployeeCreatesAndDisablesAnEmployee()
    {
      var client = await LoggedInEmployee();
      var username = Unique("new");
      var id = int.Parse(await Post(client, "admin/employe/create", new { Username = username, Password = "pw-" + username, Permissions = 1 }));
      Assert.Contains(JArray.Parse(await Get(client, "admin/api/employees")), e => (int)e["Id"] == id && (string)e["Username"] == username);
      // its creation date is in the saved row, as the next start reads it
      Assert.Contains("created=" + DateTime.UtcNow.ToString("yyyy-MM-dd"),
        program.RunOnProgramClasses($"Console.WriteLine(\"created=\" + db.Employees.Get({id}).DateCreated.ToString(\"yyyy-MM-dd\"));"));
      Assert.Equal("EmployeeAlreadyExistWithTheUsername", ErrorCode(await Post(client, "admin/employe/create", new { Username = username, Password = "other", Permissions = 1 })));

      // Enabling an employee that is already enabled changes nothing and answers false.
      Assert.Equal("false", await Post(client, "admin/employe/enable", new { IdEmployee = id, IsEnable = true })); // already enabled
      Assert.Equal("true", await Post(client, "admin/employe/enable", new { IdEmployee = id, IsEnable = false }));
      Assert.DoesNotContain(JArray.Parse(await Get(client, "admin/api/employees")), e => (int)e["Id"] == id);
      Assert.Equal("PasswordMissMatch", ErrorCode(await Post(program.NewClient(), "admin-login", new { Username = username, Password = "pw-" + username })));
      // A disabled employee is not found by its till password either: an empty answer.
      Assert.Equal("", await Get(client, "api/employee/login?password=pw-" + username));

      Assert.Equal("true", await Post(client, "admin/employe/enable", new { IdEmployee = id, IsEnable = true }));
      Assert.Equal("true", await Post(program.NewClient(), "admin-login", new { Username = username, Password = "pw-" + username }));
      Assert.Equal("EmployeeNotFound", ErrorCode(await Post(client, "admin/employe/enable", new { IdEmployee = 987654, IsEnable = true })));
    }

    [Theory]
    [InlineData("admin/api/employees", "Report")]
    [InlineData("admin/employe/create", "Employee")]
    [InlineData("admin/employe/enable", "Employee")]
    public async Task EmployeeApisAreRefusedWithoutLoginOrWithoutThePermission(string path, string permission)
    {
      // One body with the fields of all three endpoints, so each finds what it reads.
      var body = new { Username = Unique("x"), Password = "pw", Permissions = 1, IdEmployee = 1, IsEnable = false };
      Assert.Equal("EmployeeNotConnected", ErrorCode(await Post(program.NewClient(), path, body)));

      // An employee with only PointOfSale. The refusal names the permission the endpoint needs.
      var clerk = await LoggedInEmployee("PointOfSale");
      var refusal = JObject.Parse(await Post(clerk, path, body));
      Assert.Equal("PermissionDenied", (string)refusal["ErrorMessageCode"]);
      Assert.Equal(permission, (string)refusal["Data"]["Permission"]);
    }

    [Fact]
    public async Task TillPasswordFindsItsEmployee()
    {
      var client = await LoggedInEmployee();
      var username = Unique("till");
      var password = Unique("pin");
      await Post(client, "admin/employe/create", new { Username = username, Password = password, Permissions = 1 });
      var employee = JObject.Parse(await Get(client, "api/employee/login?password=" + password));
      Assert.Equal(username, (string)employee["Username"]);
      // The password hash is never sent to the till.
      Assert.Null(employee["PasswordHash"]);
      Assert.Equal("", await Get(client, "api/employee/login?password=" + Unique("unknown")));
      // A blank password gets an error, not the empty answer of an unknown one.
      Assert.Equal("Missing password", (string)JObject.Parse(await Get(client, "api/employee/login?password=%20"))["Error"]);
    }

    [Fact]
    public async Task CustomerLogsInAndTheSessionShowsHimHisCartAndWishlist()
    {
      var email = Unique("c") + "@example.test";
      var idProduct = program.CreateCustomerAndProduct(email, "Jeanne Tremblay", "jeanne-pw");
      var client = program.NewClient();
      // A visitor's session has no IsLogged at all, rather than false.
      Assert.Null(JObject.Parse(await Get(client, "api/cart-info"))["IsLogged"]);
      Assert.Equal("Vous devez être connecté", await Get(client, "api/wishlist-add?idProduct=" + idProduct));

      var login = JObject.Parse(await Post(client, "api/login", new { Email = email, Password = "jeanne-pw" }));
      Assert.True((bool)login["IsLogged"]);
      var info = JObject.Parse(await Get(client, "api/cart-info"));
      Assert.True((bool)info["IsLogged"]);
      Assert.Equal("Jeanne Tremblay", (string)info["Name"]);
      Assert.Equal(email, (string)info["Email"]);

      Assert.Equal(new[] { idProduct }, JObject.Parse(await Get(client, "api/wishlist-add?idProduct=" + idProduct))["Products"].Values<int>());
      Assert.Equal(1, (int)JObject.Parse(await Get(client, "api/cart-info"))["NbWishList"]);
      Assert.Equal(0, (int)JObject.Parse(await Get(client, "api/wishlist-remove?idProduct=" + idProduct))["NbItems"]);
      // At zero the wishlist count is left out, not sent as 0.
      Assert.Null(JObject.Parse(await Get(client, "api/cart-info"))["NbWishList"]);

      // another visitor has his own session
      Assert.Null(JObject.Parse(await Get(program.NewClient(), "api/cart-info"))["IsLogged"]);
    }

    [Fact]
    public async Task CustomerLoginRefusesAWrongPasswordAndAnUnknownAddress()
    {
      var email = Unique("c") + "@example.test";
      program.CreateCustomerAndProduct(email, "Marc Roy", "marc-pw");
      var client = program.NewClient();
      var refusal = JObject.Parse(await Post(client, "api/login", new { Email = email, Password = "not-marc-pw" }));
      Assert.False((bool)refusal["Success"]);
      Assert.Equal("Mot de passe incorrect.", (string)refusal["Message"]);
      Assert.False((bool)JObject.Parse(await Post(client, "api/login", new { Email = Unique("n") + "@example.test", Password = "marc-pw" }))["Success"]);
      Assert.Null(JObject.Parse(await Get(client, "api/cart-info"))["IsLogged"]);
    }

    [Fact]
    public async Task EmailInUseTellsAnAccountFromAnUnknownAddressOrASubscriberWithoutAccount()
    {
      var email = Unique("c") + "@example.test";
      program.CreateCustomerAndProduct(email, "Lise Roy", "lise-pw");
      var client = program.NewClient();
      Assert.True((bool)JObject.Parse(await Get(client, "Api/EmailInUse?email=" + email))["IsInUse"]);
      Assert.Null(JObject.Parse(await Get(client, "Api/EmailInUse?email=" + Unique("u") + "@example.test"))["IsInUse"]);

      var subscriber = Unique("s") + "@example.test";
      Assert.True((bool)JObject.Parse(await Post(client, "api/newsletter", new { Email = subscriber, Name = "Sub" }))["Added"]);
      // A newsletter subscriber without an account is not "in use".
      Assert.Null(JObject.Parse(await Get(client, "Api/EmailInUse?email=" + subscriber))["IsInUse"]);
    }
  }
}
