using Oblelor.Api;
using System.Web;

namespace Oblelor.Admin.Api
{
    public class EmailInUseHandler : ApiBaseJson
    {
        public EmailInUseHandler()
            : base(true)
        {
        }
        public override string HandlerPath { get { return "Api/EmailInUse"; } }
        public override object _ProcessRequest(HttpContext context)
        {
            string email = context.Request.QueryString["email"];
            Response response = new Response
            {
                Email = email,
            };
            Pos.Shared.Customer customer = Db.Customers.GetByEmail(email);
            // An email counts as in use only when a customer with a non-blank password has it.
            // Customers without a password are reported as free.
            response.IsInUse = !string.IsNullOrWhiteSpace(customer?.Password);
            return response;
        }
        public class Response
        {
            public string Email;
            public bool IsInUse;
        }
     }
}
