using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Admin.Api
{
 /// <summary>
 /// Saves each posted file under /upload/files/, optionally in a subfolder named by "context", and
 /// returns their URLs.
 /// </summary>
 public class AdminUploadFileHandler : IHttpHandler, IAjaxHandler
 {
  public class AdminUploadFileResponse
  {
   public List<string> FilesUrl = new List<string>();
  }

  public string HandlerPath => "api/upload-image";

  // Files that the web server would run or read as its configuration are refused: the folder is served.
  private static readonly HashSet<string> ServerExtensions = new HashSet<string>
  {
   ".aspx", ".ashx", ".asmx", ".asax", ".ascx", ".axd", ".master", ".config", ".cshtml", ".vbhtml", ".svc", ".soap", ".rem", ".asp", ".cs", ".vb"
  };

  public void ProcessRequest(HttpContext context)
  {
   context.Response.ContentType = "text/json";
   context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

   var response = new AdminUploadFileResponse();
   foreach (string file in context.Request.Files)
   {
    var hpf = context.Request.Files[file];
    // Refused files are silently left out of FilesUrl; the extension check ignores case, and a
    // name with no extension passes.
    if (hpf != null && !ServerExtensions.Contains((Path.GetExtension(hpf.FileName) ?? string.Empty).ToLowerInvariant()))
    {
     var url = "/upload/files/";
     var filter = Util.StripInvalideCaracter(context.Request.QueryString["context"], 50);
     // An empty or whitespace context saves directly in /upload/files/.
     if (string.IsNullOrWhiteSpace(filter) == false)
     {
      url += filter + "/";
     }

     url += Path.GetFileName(hpf.FileName);
     var path = context.Server.MapPath(url);
     // The folder must exist before SaveAs, which replaces a file of the same name.
     Util.CreateFolderIfNeeded(path);
     hpf.SaveAs(path);
     response.FilesUrl.Add(url);
    }
   }

   context.Response.Write(JsonConvert.SerializeObject(response));
  }

  public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
  {
   return this;
  }

  public bool IsReusable => false;
 }
}
