using Oblelor;
using Oblelor.Api;
using Oblelor.Email;
using Pos.Shared;
using System;
using System.Diagnostics;
using System.Net.Mail;
using System.Web;

namespace WebSite.Api {
	public class ApiSendTestEmail : ApiBaseJson {
		public ApiSendTestEmail() : base(true) {
		}

		public override string HandlerPath => "admin/api/send-test-email-to";

		public override object _ProcessRequest(HttpContext context) {
			try {
				// Times the send so the log reports its duration in seconds, rounded to two
				// decimals.
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				string email = context.Request.QueryString["email"];

				// The counter is static, so it numbers tests across all requests for the life of
				// the process and each title differs.
				string title = $"Test courriel #{_i++}";
				SendMailStatus status = SendEmail.Send(new MailMessage(Settings.Email, email, title, "Ceci est un courriel test envoyé depuis " + Settings.WebSite), out var error);
				
				SmtpConfiguration smtp = Pos.Shared.Settings.Current.Smtp;
				return new SendEmail.EmailLog {
					Status = status,
					Error = error,
					DateTime = DateTime.UtcNow,
					Duration = Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
					SendTo = email,
					SendFrom = Settings.Email,
					Title = title,
					SmtpServer = smtp.UseSendGrid ? "SendGrid" : Pos.Shared.Settings.Current.Smtp.Server
				};
			} catch (Exception exception) {
				return new GenericError(exception.Message);
			}
		}
		
		private static int _i = 1;
	}
}
