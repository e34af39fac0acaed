using System.Web;
using Oblelor;
using Oblelor.Api;

namespace WebSite.Api {
    /// <summary>
    /// Database access goes through GlobalDb.DefaultNotNull. _PreProcessRequest runs no access
    /// check before handing off.
    /// </summary>
    public abstract class ApiBaseText : ApiBase {
        protected ApiBaseText(bool reusable = true) : base(reusable) { }

        protected IDatabase Db {
            get {
                return GlobalDb.DefaultNotNull;
            }
        }

        // Note that this does not validate user access rights
        protected override void _PreProcessRequest(HttpContext context) {
            _ProcessRequest(context);
        } 

        /// <summary>
        /// Each subclass does all of its work here. Nothing runs before it, not even access-right
        /// validation.
        /// </summary>
        protected abstract void _ProcessRequest(HttpContext context);
    }
}
