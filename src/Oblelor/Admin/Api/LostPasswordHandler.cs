using System.Data;
using Oblelor.Api;
using System.Web;

namespace Oblelor.Admin.Api
{
    public class LostPasswordHandler : ApiBaseJson
    {
        public LostPasswordHandler()
            : base(true)
        {
        }
        public override string HandlerPath { get { return "Api/LostPassword"; } }
        public override object _ProcessRequest(HttpContext context)
        {
            Response response = new Response();
            string email = response.Email = context.Request.QueryString["email"];
            Pos.Shared.Customer customer = Db.Customers.GetByEmail(email);
            // An unknown email gives EmailSent false with a French message naming the email, not
            // an exception.
            if (customer == null)
            {
                response.EmailSent = false;
                response.EmailError = "Aucun client trouvé avec le courriel " + email;
            }
            else
            {
                // Any status other than Ok counts as a failure. EmailError then holds the status
                // name followed by the error text.
                WebSite.SendMailStatus result= WebSite.Communication.Select(WebSite.CommunicationType.LostPassword).Send(customer, out string error );
                if (result == WebSite.SendMailStatus.Ok)
                {
                    response.EmailSent = true;
                }
                else
                {
                    response.EmailSent = false;
                    response.EmailError = $"{result} {error}";
                }
            }
            return response;
        }
        public class Response
        {
            public string Email;
            public bool EmailSent;
            public string EmailError;
        }
    }
}
