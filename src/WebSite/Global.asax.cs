using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using Oblelor;
using Oblelor.Api;
using Oblelor.Database.SqlServer;
using Oblelor.Modules;
using Oblelor.Modules.Favicon;
using Oblelor.Modules.MailChimp;
using Oblelor.Modules.MenotteReporting;
using Oblelor.Modules.Probance;

namespace WebSite
{
  /// <summary>
  /// The application's start: creates the database when it is missing, opens it, registers the routes (images, one per
  /// handler on its HandlerPath, the saved CMS pages, then the friendly product and listing URLs), starts the websocket
  /// server, the modules and the scheduler; stops them at the end.
  /// </summary>
  public class Global : HttpApplication
  {
    static readonly List<IOblelorModule> Modules = new List<IOblelorModule>();

    protected void Application_Start(object sender, EventArgs e)
    {
      var connectionString = ConfigurationManager.ConnectionStrings["SqlServer"].ConnectionString;
      var created = CreateDatabaseIfMissing(connectionString, HostingEnvironment.MapPath("~/App_Data/schema.sql"));

      var db = new SqlServerDatabase(connectionString);
      GlobalDb.Default = db;
      if (created)
      {
        // The first rows of a new database: the root of the category tree (Category.RootId) and the default group (Group.IdDefault).
        new Pos.Shared.Category { Active = true, TitleFr = "Racine", TitleEn = "Root" }.Save();
        db.Groups.Upsert(new Pos.Shared.Group { Name = "Défaut" });
      }
      var settings = Pos.Shared.Settings.Current;

      var routes = RouteTable.Routes;
      routes.Add(new RouteImages());
      RegisterHandlers(routes);
      foreach (var page in GenericPage.FindAll())
        page.RegisterRoute();
      routes.Add(new RoutingOblelor());

      CommunicationServer.Current.Start();

      foreach (var module in new IOblelorModule[] { new DailyTask(db), new FaviconModule(db), new MailChimpCustomerSync(db),
                 new MenotteReportingModule(db), new ModuleCustomerCreditProperty(db), new ModuleTransactionDrop(db) })
      {
        module.Register();
        Modules.Add(module);
      }
      new ProbanceScheduling(db.Scheduler, db.Settings);
      new SendMessageScheduled(db.Scheduler);
      new AbandonCartEmail(db.Scheduler);
      Pos.Shared.Tax.AutoCreateTaxes();
      Pos.Shared.Promotion.AutoCreateLiquidationPromotion();
      db.Scheduler.Start();
    }

    protected void Application_End(object sender, EventArgs e)
    {
      GlobalDb.Default?.Scheduler.Stop();
      foreach (var module in Modules)
        module.Dispose();
      CommunicationServer.Current.Stop();
    }

    /// <summary>
    /// The language of the request, read by the routes (RoutingOblelor picks /fr/ or /en/ pages and links with it): the
    /// one of the address (/fr/..., /en/...), else the site's default language.
    /// </summary>
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
      var segments = Request.Url.Segments;
      var lang = segments.Length > 1 ? segments[1].TrimEnd('/') : null;
      Culture.Lang = Pos.Shared.Translation.IsLangSupport(lang) ? lang : Pos.Shared.Settings.Current.LangDefault;
    }

    /// <summary>
    /// A login to a missing database fails, so the database is looked for and made through master; a new database gets
    /// the first settings of Web.config (appSettings "Setting.&lt;key&gt;": the site's address, the websocket port).
    /// </summary>
    public static bool CreateDatabaseIfMissing(string connectionString, string schemaFile)
    {
      var databaseName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
      Sql.SqlConnectionString = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" }.ConnectionString;
      try
      {
        if (!Sql.IsDatabaseExist(databaseName))
        {
          Sql.CreateDatabase(databaseName);
          Sql.ExecuteFile(schemaFile, databaseName);
          foreach (var key in ConfigurationManager.AppSettings.AllKeys.Where(k => k.StartsWith("Setting.")))
            SqlServerSettings.SetSettings(key.Substring("Setting.".Length), ConfigurationManager.AppSettings[key], databaseName);
          return true;
        }
        return false;
      }
      finally
      {
        Sql.SqlConnectionString = connectionString;
      }
    }

    public static void RegisterHandlers(RouteCollection routes)
    {
      var handlerTypes = typeof(Global).Assembly.GetTypes()
        .Where(t => typeof(IAjaxHandler).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                    && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
        .OrderBy(t => t.FullName);
      foreach (var type in handlerTypes)
      {
        var handler = (IAjaxHandler)Activator.CreateInstance(type, true);
        routes.Add(type.FullName, new Route(handler.HandlerPath.Trim('/'), handler));
      }
    }
  }
}
