using System.IO;
using System.Web;
using Oblelor;
using Newtonsoft.Json;
namespace Oblelor.Api
{
	/// <summary>
	/// Handles a multipart upload. Only the first posted file reaches Process, together with an
	/// optional JSON request read from the ParameterInput form field.
	/// </summary>
	public abstract class ApiBaseFileUpload<TRequest, TResult> : ApiBaseJson 
		where TRequest : class
	{
		public override string HandlerPath { get; }

		protected ApiBaseFileUpload(string handlerPah) : base(false)
		{
			this.HandlerPath = handlerPah;
		}

		public override object _ProcessRequest(HttpContext context)
		{
			if (context.Request.Files.Count == 0)
			{
				throw new OblelorException("No file uploaded");
			}

			HttpPostedFile mpf = context.Request.Files[0];
			if (mpf == null)
			{
				throw new OblelorUnexpectedDataException("First file is empty");
			}

			string jsonRequest = context.Request.Params[ParameterInput];
			TRequest requestObject = null;
			// Without that field the request stays null, so Process must accept a null request.
			if(jsonRequest != null)
				requestObject = JsonConvert.DeserializeObject<TRequest>(jsonRequest);
			
			var result = Process(requestObject, mpf.InputStream, mpf.FileName, mpf.ContentLength);
			// A null result is rejected, so Process must always return an object.
			if (result == null)
			{
				throw new OblelorUnexpectedDataException("Api must return something");
			}
			return result;
		}

		public const string ParameterInput = "inputparam";

		public abstract TResult Process(TRequest request, Stream file, string filename, int length);
	}
}
