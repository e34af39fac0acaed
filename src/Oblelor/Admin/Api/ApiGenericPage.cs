using Oblelor.Api;
using WebSite;

namespace Oblelor.Admin.Api
{
    public class ApiGenericPage : AdminApiBaseJson<GenericPage, System.Collections.Generic.IEnumerable<GenericPage>>
    {
        public const string Url = "admin/api/generic-page";

        public override string HandlerPath => Url;

        public ApiGenericPage() : base(Pos.Shared.Permission.GestionPages, Url)
        {
        }

        /// <summary>
        /// Saves the posted page, then returns all pages; the base constructor requires the
        /// GestionPages permission.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<GenericPage> Process(GenericPage page)
        {
            page.Save();
            return GenericPage.FindAll();
        }
    }
}
