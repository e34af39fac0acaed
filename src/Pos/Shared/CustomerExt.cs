using Oblelor;
using WebSite;
using System;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Data;

namespace Pos.Shared
{
    public static class CustomerExt
    {
        public static void SetPasswordReset(this Customer customer, Guid resetCode)
        {
            using (var connection = Sql.GetConnection())
            {
                var command = new SqlCommand("update Customer set PasswordReset = @pPasswordReset where id = @pid", connection);
                command.Parameters.Add("@pPasswordReset", SqlDbType.UniqueIdentifier).Value = Sql.DbNullToGuid(resetCode);
                command.Parameters.Add("@pId", SqlDbType.Int).Value = customer.Id;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Send email to confrim email adress
        /// </summary>
        /// <param name="customer">The current customer</param>
        public static void SendEmailToConfirmEmail(this Customer customer)
        {
            // A new reset code is stored first so the lost password message sent next can carry
            // it.
            customer.SetPasswordReset(Guid.NewGuid());
            string errorMessage = null;

            if (WebSite.Communication.Select(CommunicationType.LostPassword).Send(customer, out errorMessage) != SendMailStatus.Ok)
            {
                UserMessage.AddMessage(MsgCategory.Warning, errorMessage, Translation.GetText("EmailSendError"));
            }
            else
                UserMessage.AddMessage(MsgCategory.Success, Translation.GetText("LogginResendPassword"), null);
        }
    }
}
