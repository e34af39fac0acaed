using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;

namespace Oblelor.Api
{
  /// <summary>
  /// Base for the HTTP API handlers. It runs the subclass inside a try/catch, turns any exception
  /// into a JSON failure with status 500, and writes one JSON log entry per request.
  /// </summary>
  public abstract class ApiBase : IAjaxHandler, IHttpHandler, IRouteHandler
  {
    protected string LogInformation;

    protected ApiBase(bool reusable = true)
    {
      this.IsReusable = reusable;
    }

    public abstract string HandlerPath { get; }

    protected LogInfo Log = new LogInfo();

    public delegate void PreValidationDelegate();
    public event PreValidationDelegate OnPreValidation;


    protected Stream OutputStream
    {
      get
      {
        Stream stream = _context?.Response.OutputStream;
        if (stream == null)
        {
          throw new OblelorException("Context is not set");
        }

        return stream;
      }
    }

    protected HttpContext _context { get; private set; }

    public string IpAddress => _context?.Request.UserHostAddress ?? string.Empty;

    public void ProcessRequest(HttpContext context)
    {
      _context = context;

      // Reset here because the instance may serve several requests, and a previous request's log
      // or info must not leak into this one.
      Log = new LogInfo();
      LogInformation = null;
      Log.Url = context.Request.RawUrl;

      context.Response.AddHeader("Access-Control-Allow-Origin", "*");

      // Lets the JSON error body reach the client on a 500 instead of being replaced by the IIS
      // custom error page.
      context.Response.TrySkipIisCustomErrors = true;

      var stopwatch = new Stopwatch();
      stopwatch.Start();

      // This runs outside the try, so an exception here gets neither the JSON failure body nor the
      // log entry in the finally.
      SetLang(context);

      try
      {
        // Pre-validation subscribers run inside the try, so their exceptions get the same 500 JSON
        // answer as handler errors.
        OnPreValidation?.Invoke();
        _PreProcessRequest(context);
      }
      catch (System.Threading.ThreadAbortException)
      {
        throw; // thread abort is used internally by the framework and is not an actual error nor generating any log
      }
      catch (Exception exception)
      {
        context.Response.StatusCode = 500;

        string errorMessageCode = null;
        Dictionary<string, string> exceptionData = null;

        if (exception is OblelorErrorException oblelorErrorException)
        {
          errorMessageCode = oblelorErrorException.ErrorMessageCode;

          // The exception's Data entries are sent to the client as string pairs; when Data is
          // empty, exceptionData stays null.
          if (oblelorErrorException.Data.Count > 0)
          {
            exceptionData = new Dictionary<string, string>();
            foreach (var k in oblelorErrorException.Data)
            {
              var de = (System.Collections.DictionaryEntry)k;
              exceptionData[de.Key.ToString()] = de.Value.ToString();
            }
          }
        }
        else if (exception is OblelorException oblelorException)
        {
          errorMessageCode = oblelorException.ErrorMessageCode;
        }

        ExceptionLog.Log(this.HandlerPath, exception);
        context.Response.Write(JsonConvert.SerializeObject(ApiResponseSimple.Failure(exception.Message, errorMessageCode, exceptionData), Formatting.Indented));

        Log.Error = exception.Message;
      }
      finally
      {
        Log.Info = this.LogInformation;
        Log.ReceivedLength = context.Request.ContentLength;
        Log.ElapseMs = stopwatch.ElapsedMilliseconds;

        // Runs after success and failure alike, so each request appends one entry to a log keyed
        // by the cleaned HandlerPath.
        Pos.LogFile.LogJson("api/" + Pos.Shared.Util.CleanString(HandlerPath), Log, true, true);
      }
    }

    private static void SetLang(HttpContext context)
    {
      string lang = context.Request.QueryString["lang"];

      // Only a two-character code is accepted; a missing or longer value falls back to the
      // configured default language.
      if (!string.IsNullOrEmpty(lang) && lang.Length == 2)
      {
        Culture.Lang = lang;
      }
      else
      {
        Culture.Lang = Pos.Shared.Settings.Current.LangDefault;
      }
    }

    public string MapPath(string relativePath)
    {
      // Returns the path unchanged when MapPath yields null, as it does outside a hosted
      // environment.
      return HostingEnvironment.MapPath(relativePath) ?? relativePath;
    }

    public bool IsReusable { get; }

    public IHttpHandler GetHttpHandler(RequestContext requestContext)
    {
      // The request's context, log and information are kept in fields, so each request gets its
      // own instance.
      return (IHttpHandler)Activator.CreateInstance(this.GetType(), true);
    }

    protected abstract void _PreProcessRequest(HttpContext context);
  }
}
