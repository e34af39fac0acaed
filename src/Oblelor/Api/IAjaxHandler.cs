using System.Web;

namespace Oblelor.Api
{
    public interface IAjaxHandler
    {
        /// <summary>
        /// Path string that identifies this handler's endpoint.
        /// </summary>
        string HandlerPath { get; }
    }
}
