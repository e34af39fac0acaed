using Oblelor.Api;
using ProtoBuf;
using System.Web;

namespace Oblelor.Rpc
{
    /// <summary>
    /// Base class for binary endpoints. The request body is read as a protobuf TRequest, and the
    /// result of Process is written as the protobuf response body.
    /// </summary>
    public abstract class RpcBaseProtobuf<TRequest, TResponse> : ApiBase
    {
        protected RpcBaseProtobuf() : base(true)
        {
        }

        public abstract TResponse Process(TRequest input);

        protected override void _PreProcessRequest(HttpContext context)
        {
            // The content type is set before anything is written to the body.
            context.Response.ContentType = "application/octet-stream";

            var input = Serializer.Deserialize<TRequest>(context.Request.InputStream);

            Serializer.Serialize(context.Response.OutputStream, Process(input));
        }
    }
}
