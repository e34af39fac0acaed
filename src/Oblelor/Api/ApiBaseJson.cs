using System;
using System.Web;
using Newtonsoft.Json;


namespace Oblelor.Api
{
  /// <summary>
  /// JSON variant of ApiBase: the subclass returns an object that becomes the response body. A null
  /// result writes no body.
  /// </summary>
  public abstract class ApiBaseJson : ApiBase
  {
    protected ApiBaseJson(bool isReusable = true) : base(isReusable)
    {

    }

    public abstract object _ProcessRequest(HttpContext context);

    protected virtual bool JsonIgnoreDefaultValue => true;

    protected IDatabase Db => GlobalDb.DefaultNotNull;
    protected ISettings Settings => Db.Settings;
    protected override void _PreProcessRequest(HttpContext context)
    {
      context.Response.ContentType = "text/json";
      var jsonSettings = new JsonSerializerSettings();
      jsonSettings.Formatting = Formatting.None;


      // With the default true, nulls and default values such as 0 and false are left out of the
      // serialized response.
      if (JsonIgnoreDefaultValue)
      {
        jsonSettings.NullValueHandling = NullValueHandling.Ignore;
        jsonSettings.DefaultValueHandling = DefaultValueHandling.Ignore;
      }

      var result = _ProcessRequest(context);

      if (result != null)
      {
        // A GenericError whose Error is set switches the status to 400 and is logged, but is still
        // written as the body.
        if (result is GenericError error)
        {
          if (error.Error != null)
          {
            context.Response.StatusCode = 400;
            ExceptionLog.Log(JsonConvert.SerializeObject(result, Formatting.Indented), new Exception("_PreProcessRequest"));
          }
        }
      

        var resultJson = JsonConvert.SerializeObject(result, jsonSettings.Formatting, jsonSettings);
        Log.SendLength = resultJson.Length;       
        context.Response.Write(resultJson);
      }
    }
  }
}
