using System.IO;
using System.Web;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

/// <summary>
/// Read-only session access lets the permission check read the session.
/// </summary>
public abstract class AdminApiDownloadBase : ApiBase, System.Web.SessionState.IReadOnlySessionState
{
	private readonly string _downloadFileName;

	public AdminApiDownloadBase(Permission permission, string apiPath, string downloadFileName) : base()
	{
		// Runs before processing, so a missing permission stops the download.
		OnPreValidation += () => { if (!WebSite.SessionVariable.HasPermission(permission)) throw new OblelorErrorException("PermissionDenied", "The current employee connected"); };
		_downloadFileName = downloadFileName;
		HandlerPath = apiPath;
	}

	public override string HandlerPath { get; }

	protected override void _PreProcessRequest(HttpContext context)
	{
		// The header is set before the body is written. The stream is closed once Process returns.
		context.Response.AddHeader("content-disposition", "attachment;filename=" + _downloadFileName);
		Process(context.Response.OutputStream);
		context.Response.OutputStream.Close();
	}

	protected abstract void Process(Stream outputStream);
}
