using Oblelor.Api;
using Pos.Shared;
using System.Web;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
    public class ApiLogin : ApiEcommerce<ApiLogin.LoginInfo, LoginInformation>
    {
        public class LoginInfo
        {
            public string Email;
            public string Password;
        }

        public ApiLogin() : base("api/login")
        {
        }

        /// <summary>
        /// Unknown email and wrong password raise distinct translated errors; the session is logged
        /// in only after the password matches.
        /// </summary>
        protected override LoginInformation Execute(LoginInfo input, IEcommerceSession session)
        {
            var customer = Db.Customers.GetByEmail(input.Email);
            if (customer == null)
            {
                throw new OblelorException(string.Format(Translation.GetText("LogginUserNotFound"), input.Email));
            }

            if (customer.IsPasswordMatch(input.Password) == false)
            {
                throw new OblelorException(Translation.GetText("LogginWrongPassword"));
            }

            session.Login(customer);

            return new LoginInformation();
        }
    }
}
