using System.Web;

namespace Oblelor.Api
{
	/// <summary>
	/// Reads the caller's address once, from UserHostAddress, when the context is constructed.
	/// </summary>
	public class ApiContext
	{
		public string IpAddress { get; set; }

		public ApiContext(HttpContext context)
		{
			this.IpAddress = context.Request.UserHostAddress;
		}
	}
}
