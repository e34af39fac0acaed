using Oblelor.Api;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Pos.Shared;
using System.Security.Policy;
using Pos;
using System.Net.Mail;
using Oblelor;
using Oblelor.Rpc;

namespace WebSite.Api
{
  /// <summary>
  /// Deletes a transaction by id. The default constructor requires Permission.TransactionDelete.
  /// </summary>
  public class RpcTransactionDelete : RpcBaseJson<int, ApiResponseSimple>
  {
    public override string HandlerPath => "/rpc/transaction/delete";

    public override ApiResponseSimple Process(int id)
    {
      TransactionDelete(id);

      return new ApiResponseSimple()
      {
        Success = true
      };
    }

    public RpcTransactionDelete() : base(Permission.TransactionDelete)
    {

    }

    public RpcTransactionDelete(Permission permissionRequired) : base(permissionRequired)
    {
    
    }
    /// <summary>
    /// Remove a transaction, this transaction is saved on the server as a file
    /// </summary>
    public void TransactionDelete(int idTransaction)
    {      
      // Three steps run in order: email the receipt to the store admin, write a JSON copy to disk,
      // then delete. The first two are best-effort; their failures are logged, and the delete
      // still happens.
      var transaction = new Transaction(idTransaction);

      try
      {
        string transactionHtml;
        using (WebClient clientReceipt = new WebClient())
        {
          clientReceipt.Encoding = Encoding.UTF8;
          // The receipt HTML is fetched from the site's own URL for the transaction, so this must
          // run while the transaction still exists.
          transactionHtml = clientReceipt.DownloadString(Pos.Shared.Settings.Current.GetFullUrl(transaction.GetWebUrl(false)));
        }

        string exceptionStr;
        // The subject holds the store, the POS and the transaction's age in hours with two
        // decimals; 90 minutes prints as 1.50 with the current culture's separator.
        WebSite.SendEmail.Send(new MailMessage()
        {
          From = new MailAddress(Pos.Shared.Settings.Current.Email),
          To = { Pos.Shared.StoreExt.GetEmailAdmin(Db.Stores.GetNotNull(transaction.IdStore)) },
          IsBodyHtml = true,
          Subject = string.Format("Effacement d'une transaction ({0}/{1}) - {2:n2} heures", 
          DatabaseInterface.GetStoreName(transaction.IdStore),
          PointOfSale.POSToString(PointOfSale.Select(transaction.IdPOS)), DateTime.Now.Subtract(transaction.DateCreated).TotalHours),
          Body = WebSite.SendEmail.RemoveHtmlHead(transactionHtml)
        }, out exceptionStr);
      }
      catch (Exception exception)
      {
        ExceptionLog.Log("error while sending email for deleted transaction", exception);
      }

      try
      {
        // Lines are loaded so they are included in the JSON copy.
        transaction.LoadLines();

        Customer customer = transaction.Customer ?? new Customer() { Name = "anonymous" };

        // The file lands under DeletedTransactions/<year>/<month>, with the month not zero-padded.
        // It is named "<hhmmss on a 12-hour clock> - <id> - <customer>.txt", and "anonymous" is
        // used when there is no customer.
        string filename = Util.GetFullPathAndCreateDirectory("DeletedTransactions/" + DateTime.Now.Year + "/" + DateTime.Now.Month) + string.Format("{0:hhmmss} - {1} - {2}", DateTime.Now, transaction.Id, customer) + ".txt";

        // log of the deleted transaction to disk
        UtilWeb.SerializedToJsonFile(transaction, filename);
      }
      catch (Exception e)
      {
        // log not blocking
        ExceptionLog.Log("error while doing a backup before deleting a transaction", e);
      }


      // do the actual delete
      transaction.Delete();
    }
  }
}
