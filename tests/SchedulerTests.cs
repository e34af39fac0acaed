using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;

namespace Tests
{
  /// <summary>The scheduler (the queue table, run by the started program every 10 s) and the modules that Application_Start
  /// registers: queued staff messages, the daily item, the abandoned-cart item, the transaction drop folder, the customer
  /// credit; and the nightly maintenance of admin/dailytask.ashx.</summary>
  [Collection("program")]
  public class SchedulerTests
  {
    readonly ProgramFixture program;
    public SchedulerTests(ProgramFixture program) { this.program = program; }

    // ---- helpers on the started program ----

    static async Task<bool> WaitFor(Func<bool> condition, int seconds = 40)
    {
      // The deadline uses UtcNow so a local clock change cannot stretch or cut it. The condition
      // is checked before the deadline, so one that turns true on the last poll still passes.
      // Polls every 250 ms.
      var until = DateTime.UtcNow.AddSeconds(seconds);
      while (!condition())
      {
        if (DateTime.UtcNow > until) return false;
        await Task.Delay(250);
      }
      return true;
    }

    bool Queued(long id) => program.Query("select id from queue where id = @id", ("@id", id)).Count == 1;

    async Task<HttpClient> AdminClient()
    {
      var username = Unique("sched");
      return await program.NewEmployeeClient(username, "sched-pw");
    }

    // ---- the queue, run by the scheduler ----

    /// <summary>The items the scheduler tests wait for, queued once (one tick of the scheduler runs them all): a staff
    /// message due now, one due in an hour, and the daily item due now (the other daily items removed first).</summary>
    static Lazy<QueuedItems> queued;
    class QueuedItems { public string Subject, LaterSubject, Employee; public long Message, LaterMessage, Daily; public DateTime QueuedAt; }

    /// <summary>
    /// Concurrent first callers each build a Lazy, but CompareExchange stores only the first.
    /// Re-reading the field gives every caller that one instance, so the items are queued once per
    /// run. A Lazy whose factory throws keeps that exception for later callers.
    /// </summary>
    QueuedItems QueueItems()
    {
      var lazy = queued;
      if (lazy == null)
      {
        System.Threading.Interlocked.CompareExchange(ref queued, new Lazy<QueuedItems>(() =>
        {
          // QueuedAt is local time, as the daily item's next date is computed from it.
          var items = new QueuedItems { Subject = Unique("now-"), LaterSubject = Unique("later-"), QueuedAt = DateTime.Now };
          // from and to an employee (the nightly maintenance deletes the messages of no employee)
          items.Employee = Regex.Match(program.CreateEmployee(Unique("gerant"), "gerant-pw"), @"employee (\d+)").Groups[1].Value;
          // Both the message and the daily item are due in 1 s, so one scheduler tick runs them.
          // The other daily items are deleted first so the daily test finds a single row.
          var output = program.RunOnProgramClasses(
            "Func<DateTime, string, long> Queue = (date, subject) => {\n" +
            $"  var message = new Pos.Shared.MessageEmployee {{ IdEmployeeFrom = {items.Employee}, Subject = subject, Text = \"Inventaire demain 8h\", IdEmployeesTo = new HashSet<int> {{ {items.Employee} }} }};\n" +
            "  var item = new Oblelor.ScheduleItem(date, Oblelor.Modules.SendMessageScheduled.SchedulerItemName, Newtonsoft.Json.JsonConvert.SerializeObject(message));\n" +
            "  db.Scheduler.AddWorkItem(item);\n  return item.Id;\n};\n" +
            $"Console.WriteLine(\"message=\" + Queue(DateTime.Now.AddSeconds(1), \"{items.Subject}\"));\n" +
            $"Console.WriteLine(\"later=\" + Queue(DateTime.Now.AddHours(1), \"{items.LaterSubject}\"));\n" +
            "db.Scheduler.DeleteAll(Oblelor.DailyTask.SchedulerItemName);\n" +
            "var daily = new Oblelor.ScheduleItem(DateTime.Now.AddSeconds(1), Oblelor.DailyTask.SchedulerItemName);\n" +
            "db.Scheduler.AddWorkItem(daily);\nConsole.WriteLine(\"daily=\" + daily.Id);\n");
          long Id(string name) => long.Parse(Regex.Match(output, name + @"=(\d+)").Groups[1].Value);
          // Asserted before parsing so a failed script shows its output instead of a parse error.
          Assert.True(Regex.IsMatch(output, @"daily=\d+"), output);
          items.Message = Id("message"); items.LaterMessage = Id("later"); items.Daily = Id("daily");
          return items;
        }), null);
        lazy = queued;
      }
      return lazy.Value;
    }

    [Fact]
    public async Task AQueuedMessageRunsOnceAtItsDateAndLeavesTheQueue()
    {
      var items = QueueItems();
      Assert.True(await WaitFor(() => !Queued(items.Message)), "the message item is still queued");

      var output = program.RunOnProgramClasses(
        "foreach (var m in Pos.Shared.MessageEmployee.FindAll()) Console.WriteLine(\"subject=\" + m.Subject + \" to=\" + string.Join(\",\", m.IdEmployeesTo) + \" id=\" + m.Id);");
      // The subject is unique, so exactly one match proves the item ran once and was sent to the
      // queued employee.
      var saved = Regex.Matches(output, "subject=" + items.Subject + " to=" + items.Employee + @" id=(\d+)\n");
      Assert.True(saved.Count == 1, output);
      // and told to the tills (an update of the message, as any saved object)
      Assert.NotEmpty(program.Query("select id from updates where ObjType = 32 and ObjId = @id", ("@id", int.Parse(saved[0].Groups[1].Value))));
      // an item whose date has not come stays queued, its message not saved
      Assert.True(Queued(items.LaterMessage));
      Assert.DoesNotContain(items.LaterSubject, output);
      // Removed by hand so it does not run an hour later in the same program.
      program.Query("delete from queue where id = @id", ("@id", items.LaterMessage));
    }

    [Fact]
    public async Task TheDailyItemQueuesItselfAgainForOneInTheMorning()
    {
      var items = QueueItems();
      Assert.True(await WaitFor(() => !Queued(items.Daily)), "the daily item is still queued");

      // One in the morning after QueuedAt: queued at 14:30 gives 01:00 the next day, queued at
      // 00:20 gives 01:00 the same day.
      var next = items.QueuedAt.Date.AddHours(1);
      if (next < items.QueuedAt) next = next.AddDays(1);
      var daily = program.Query("select date from queue where name = 'DailyTask'");
      // Exactly one DailyTask row with that date, the re-queued one.
      Assert.Equal(new[] { next }, daily.Select(r => (DateTime)r[0]));
    }

    [Fact]
    public async Task AddingAProductToTheCartOfACustomerQueuesItsAbandonedCartItem()
    {
      var email = Unique("cart") + "@example.test";
      var idProduct = program.CreateCustomerAndProduct(email, "Lucie Cart", "cart-pw");

      var cookies = new CookieContainer();
      var client = program.NewClient(cookies);
      var login = await client.PostAsync("api/login", Json(new { Email = email, Password = "cart-pw" }));
      Assert.True((bool)JObject.Parse(await login.Content.ReadAsStringAsync())["IsLogged"]);
      // Taken before the request, so the due date must lie between before + 24 h and now + 24 h,
      // with 2 s of slack.
      var before = DateTime.Now;
      var added = await client.GetStringAsync("api/add-to-cart?qty=2&idProduct=" + idProduct);
      Assert.Equal(2, (int)JObject.Parse(added)["NbItems"]);

      // The ido cookie holds the order id, which is the data of its queue item.
      var idOrder = cookies.GetCookies(client.BaseAddress)["ido"]?.Value;
      Assert.NotNull(idOrder);
      var items = program.Query("select date from queue where name = 'SendEmailCartAbandon' and data = @id", ("@id", idOrder));
      var date = Assert.Single(items.Select(r => (DateTime)r[0]));
      // due once the cart has waited the setting's hours (24 unless set)
      Assert.InRange(date, before.AddHours(24).AddSeconds(-2), DateTime.Now.AddHours(24).AddSeconds(2));

      // a visitor's cart (no customer, no address to write to) queues nothing
      var visitorCookies = new CookieContainer();
      var visitor = program.NewClient(visitorCookies);
      await visitor.GetStringAsync("api/add-to-cart?idProduct=" + idProduct);
      var visitorOrder = visitorCookies.GetCookies(visitor.BaseAddress)["ido"]?.Value;
      Assert.NotNull(visitorOrder);
      Assert.Empty(program.Query("select id from queue where data = @id", ("@id", visitorOrder)));
    }

    // ---- the modules ----

    [Fact]
    public async Task ATransactionFileDroppedInTheDropFolderIsSavedAndTheFileRemoved()
    {
      var idCommit = Guid.NewGuid();
      var note = Unique("drop-");
      var drop = Path.Combine(program.RunDir, "app", "App_Data", "Transactions", "drop");
      // Written outside the drop folder, then moved in, so the folder never sees a half-written
      // file.
      var written = Path.Combine(program.RunDir, idCommit + ".json");
      File.WriteAllText(written, JsonConvert.SerializeObject(new { IdCommit = idCommit, TypeInt = 1, Notes = note, Lines = new object[0] }));
      var dropped = Path.Combine(drop, idCommit + ".json");
      File.Move(written, dropped);

      Assert.True(await WaitFor(() => !File.Exists(dropped), 20), "the dropped file is still there");
      var saved = program.Query("select note, type from [order] where IdCommit = @commit", ("@commit", idCommit));
      // The note proves this file's row was saved, and type is the TypeInt written.
      Assert.Equal(new object[] { note, 1 }, Assert.Single(saved));
    }

    [Fact]
    public async Task SavingACustomerTakesItsCreditFromTheCreditTable()
    {
      var admin = await AdminClient();
      var name = Unique("Credit ");
      // Random.Next excludes its upper bound: seven digits, 1000000 to 9999998, so each run
      // imports a new customer.
      var phone = "514" + new Random().Next(1000000, 9999999);
      async Task<JObject> Import(string balance)
      {
        // Fixed-width lines of the imported format. The balance uses a decimal comma.
        var file = $"2026-12-01 {phone} {name}\n                                T1:     T2: FE:    Limite: 0,00 Solde: {balance}\n";
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(file)), "file", "soldes.txt" } };
        var response = await admin.PostAsync("admin/api/import/selletro/customer-credit", form);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
      }
      // Invariant culture on both sides, so the credit prints and parses with a '.' whatever the
      // program's culture.
      decimal CustomerCredit(int id) =>
        decimal.Parse(Regex.Match(program.RunOnProgramClasses($"Console.WriteLine(\"credit=\" + db.Customers.Get({id}).Credit.ToString(System.Globalization.CultureInfo.InvariantCulture));"),
          @"credit=([-\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

      Assert.Equal(1, (int)(await Import("0,00"))["Objs"]["Client"]["NbCreated"]);
      var id = (int)Assert.Single(program.Query("select id from customer where name = @name", ("@name", name)))[0];
      Assert.Equal(0m, CustomerCredit(id));

      // the credit table changes beside the customer (a till's credit note)...
      program.Query("insert into credit (IdCustomer, IdTransaction, Employee, Amount) values (@id, 0, 'caisse 2', 15)", ("@id", id));
      Assert.Equal(0m, CustomerCredit(id));
      // ...and the next save of the customer, here the import of the same balance (no credit entry written), takes it
      var stats = await Import("-15,00");
      Assert.Equal(1, (int)stats["Objs"]["Client"]["NbUpdated"]);
      Assert.Equal(1, (int)stats["Objs"]["CreditAccount"]["NbSkipped"]);
      Assert.Equal(15m, CustomerCredit(id));
    }

    [Fact]
    public async Task DailyTaskRunsTheNightlyMaintenanceAndPrintsItsTimedLog()
    {
      var sitemap = Path.Combine(program.RunDir, "app", "Sitemap.xml");
      // Deleted first, so its existence afterwards proves the maintenance wrote it again.
      File.Delete(sitemap);

      // Asked with no login.
      var response = await program.NewClient().GetAsync("admin/dailytask.ashx");
      Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
      var log = await response.Content.ReadAsStringAsync();
      foreach (var step in new[] { "Daily report", "employee punch out report", "site map", "recalculate reservation", "delete expired promotion report",
                                   "sales stats recompute to date", "delete old employee messages", "delete old update entry",
                                   "cleanup product invalid data", "delete old cart", "old differed payement" })
        Assert.Matches(@"(?m)^\d+[.,]\d\d  .*" + Regex.Escape(step), log);
      Assert.Contains("Report Daily completed", log);
      Assert.True(File.Exists(sitemap), "the site map was not written again");
    }
  }
}
