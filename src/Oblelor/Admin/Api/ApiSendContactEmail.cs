using System;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Web;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite;

namespace Oblelor.Admin.Api
{
 public class ApiSendContactEmail : ApiBaseJson
 {
  public class ContactEmailData
  {
   public string firstname;
   public string lastname;
   public string email;
   public string subject;
   public string message;
   public string[] filenames;
  }

  public override string HandlerPath => "api/send-email";

  public override object _ProcessRequest(HttpContext context)
  {
   // The body is read as JSON with the field names of ContactEmailData.
   var requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
   var emailData = JsonConvert.DeserializeObject<ContactEmailData>(requestBody);

   if (emailData == null || emailData.email == null)
   {
    return new GenericError("Missing data");
   }

   // Requires a top-level domain of 2 to 9 letters.
   if (Regex.IsMatch(emailData.email, "^(([-._+0-9a-zA-Z'])+@(([0-9a-zA-Z])+([-0-9a-zA-Z])*\\.)+[a-zA-Z]{2,9})$") == false)
   {
    return new GenericError("Email invalid " + emailData.email);
   }

   // Sent from the visitor's address to Settings.Email; reply-to is the visitor as well.
   var message = new MailMessage(emailData.email, Settings.Email);
   message.Subject = emailData.subject;
   if (string.IsNullOrWhiteSpace(message.Subject))
   {
    message.Subject = "[Oblelor] Formulaire de contact";
   }

   message.Body = emailData.firstname + " " + emailData.lastname + " (" + emailData.email + ") " + emailData.message;
   message.IsBodyHtml = false;
   message.ReplyToList.Add(emailData.email);

   if (emailData.filenames != null)
   {
    // The trailing separator keeps the prefix check from matching a sibling folder such as
    // "files2".
    var uploadFolder = Path.GetFullPath(context.Server.MapPath("/upload/files/"));
    if (!uploadFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
    {
     uploadFolder += Path.DirectorySeparatorChar;
    }

    foreach (string filename in emailData.filenames)
    {
     var fullPath = Path.GetFullPath(context.Server.MapPath(filename));
     // One file outside the upload folder rejects the whole email before anything is sent.
     if (!fullPath.StartsWith(uploadFolder, StringComparison.OrdinalIgnoreCase))
     {
      return new GenericError("File invalid " + filename);
     }

     System.Net.Mail.Attachment attach = new System.Net.Mail.Attachment(fullPath);
     message.Attachments.Add(attach);
    }
   }

   SendEmail.Send(message, out _);

   // Returns true once Send is called; its out result is discarded.
   return true;
  }

  public ApiSendContactEmail() : base(true)
  {
  }
 }
}
