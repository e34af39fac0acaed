using System;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using Pos.Shared;
using WebSite;

namespace Oblelor.Admin.Api
{
    public class AdminApiLogin : AdminApiBaseJson<AdminApiLogin.AdminApiRequest, bool>
    {
        public class AdminApiRequest
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        public AdminApiLogin() : base(Permission.Free, "admin-login")
        {

        }

        /// <summary>
        /// Shared by every instance of this handler and keyed by caller IP address. Built with 10
        /// and one hour; that hour is the figure the blocked message reports.
        /// </summary>
        private static readonly RateLimiter LoginRateLimiter = new RateLimiter(10, TimeSpan.FromHours(1))
        {
            LogName = "admin-login-api"
        };

        public AdminApiLogin(Permission permissionRequired, string handlerUrl) : base(permissionRequired, handlerUrl)
        {
        }

        public override bool Process(AdminApiRequest input)
        {
            // Empty fields are rejected before the limiter is consulted, so they never count
            // against the caller's address.
            if(string.IsNullOrWhiteSpace(input.Username))
            {
                throw new OblelorException("UsernameMissing", $"The username is not specified");
            }

            if(string.IsNullOrWhiteSpace(input.Password))
            {
                throw new OblelorException("PasswordMissing", $"The password is not specified");
            }

            // The block is checked before any lookup, so a blocked address is refused even with
            // correct credentials.
            if (LoginRateLimiter.IsBlocked(IpAddress))
            {
                throw new OblelorException("BlockedTooManyTried", $"You device has been temporary blocked because of too many failure. Try again in {LoginRateLimiter.PerTimeSpan.TotalHours} hour(s)");
            }

            // An unknown user and a wrong password both punch the limiter and return the same code
            // and message, so the caller cannot tell which one failed.
            var employee = Db.Employees.GetByUserName(input.Username);
            if(employee == null)
            {
                LoginRateLimiter.Punch(IpAddress);
                throw new OblelorException("PasswordMissMatch", "The username or password is incorrect");
            }

            if(!employee.HasPassword(input.Password))
            {
                LoginRateLimiter.Punch(IpAddress);
                throw new OblelorException("PasswordMissMatch", "The username or password is incorrect");
            }

            // Sets the principal for this request and a non-persistent auth cookie for later ones.
            HttpContext.Current.User = new EmployeePrincipal(employee);
            FormsAuthentication.SetAuthCookie(employee.Username, false);
            return true;
        }
    }
}
