using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Oblelor.Email;
using Pos;

namespace WebSite
{
    /// <summary>
    /// One e-mail sent (or tried), as written to the "emails" log (one JSON line each, a file a
    /// day) that admin/api/email/logs reads back.
    /// </summary>
    public class EmailLog
    {
        public DateTime DateTime { get; set; }
        public double Duration { get; set; }
        public string SendTo { get; set; }
        public string SendFrom { get; set; }
        public string Title { get; set; }
        public string SmtpServer { get; set; }
        public SendMailStatus Status { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Sends the e-mails of the site through the SMTP server of the settings (Settings.Smtp), or
    /// through SendGrid when the settings ask for it. An e-mail given by URL has its body rendered
    /// by that page of the site (the subject is then the page's title).
    /// </summary>
    public static class SendEmail
    {
        public const string LogName = "emails";

        public class EmailLog : global::WebSite.EmailLog
        {
        }

        /// <summary>
        /// Read on every call, so a change of settings applies to the next e-mail; with no SMTP
        /// settings, an empty configuration is used and callers never get null.
        /// </summary>
        static SmtpConfiguration Smtp => Pos.Shared.Settings.Current.Smtp ?? new SmtpConfiguration();

        #region Addresses

        static readonly char[] Separators = { ',', ';', ' ', '\r', '\n', '\t' };

        /// <summary>
        /// The addresses of a field that may hold several (separated by commas, semicolons or
        /// spaces).
        /// </summary>
        public static IEnumerable<string> SplitEmails(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return Enumerable.Empty<string>();
            // ToList runs the split once, so the result can be enumerated again without splitting
            // anew.
            return email.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Contains("@")).ToList();
        }

        /// <summary>
        /// Each valid address of the field, with the display name given; invalid ones are left out.
        /// </summary>
        public static MailAddress[] SplitEmail(string email, string title = null)
        {
            var list = new List<MailAddress>();
            foreach (var e in SplitEmails(email))
            {
                try
                {
                    // Every address of the field gets the same display name.
                    list.Add(string.IsNullOrWhiteSpace(title) ? new MailAddress(e) : new MailAddress(e, title));
                }
                catch (FormatException)
                {
                    // not an address
                }
            }
            return list.ToArray();
        }

        #endregion

        #region Body from the site

        /// <summary>
        /// The body of an HTML page, without its head (title, styles, scripts of the page).
        /// </summary>
        public static string RemoveHtmlHead(string transactionHtml)
        {
            if (string.IsNullOrEmpty(transactionHtml)) return transactionHtml;
            // The lazy match stops at the first "</head>", and "[\s>]" keeps "<header>" elements
            // from being taken as the head.
            return Regex.Replace(transactionHtml, @"<head[\s>][\s\S]*?</head>", string.Empty, RegexOptions.IgnoreCase);
        }

        static string FullUrl(string url)
        {
            // Absolute URLs are used as they are; any other URL is taken as relative to the site.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            return ((Oblelor.ISettings)Pos.Shared.Settings.Current).GetFullUrl(url);
        }

        static string Download(string url)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // An HTTP error status throws a WebException here, which the URL overload of Send
                // turns into ErrorWeb.
                return client.DownloadString(FullUrl(url));
            }
        }

        static string GetTitle(string html)
        {
            // Only the first title counts; entities are decoded, so "A &amp; B" gives the subject
            // "A & B". A page without a title gives an empty subject.
            var match = Regex.Match(html ?? string.Empty, @"<title[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : string.Empty;
        }

        /// <summary>
        /// The message of a page of the site: its HTML as the body, its title as the subject.
        /// </summary>
        static MailMessage MessageFromUrl(string url, string subject)
        {
            var html = Download(url);
            return new MailMessage
            {
                Subject = string.IsNullOrWhiteSpace(subject) ? GetTitle(html) : subject,
                Body = html,
                IsBodyHtml = true,
                BodyEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8
            };
        }

        #endregion

        #region Send by URL

        public static SendMailStatus Send(string url, MailAddress to, MailAddress[] bcc)
        {
            // A null recipient becomes an empty array, which ends in "NO EMAIL" without
            // downloading the page.
            return Send(url, to == null ? new MailAddress[0] : new[] { to }, bcc);
        }

        public static SendMailStatus Send(string url, MailAddress[] to, MailAddress[] bcc)
        {
            // The last argument is a MailAddress array, so this resolves to the private overload,
            // whose emailFrom and bcc come in the other order than in the public one.
            return Send(url, Guid.Empty, to, null, out _, null, bcc);
        }

        /// <summary>
        /// Sends the page at url (subject null: the page's title). tag is the campaign recipient
        /// the e-mail is for (Guid.Empty: none): the page gets it (query "tag") and the recipient
        /// row keeps the result. bcc gets a blind copy; emailFrom replaces the sender of the
        /// settings.
        /// </summary>
        public static SendMailStatus Send(string url, Guid tag, MailAddress[] to, string subject, out string error, string bcc = null, string emailFrom = null)
        {
            // A blank bcc field gives null, so no Bcc is added at all.
            return Send(url, tag, to, subject, out error, emailFrom, string.IsNullOrWhiteSpace(bcc) ? null : SplitEmail(bcc));
        }

        static SendMailStatus Send(string url, Guid tag, MailAddress[] to, string subject, out string error, string emailFrom, MailAddress[] bcc)
        {
            SendMailStatus status;
            // With no recipient, nothing is downloaded, but a tagged recipient row still gets
            // ErrorInvalidEmail below.
            if (to == null || to.Length == 0)
            {
                error = "NO EMAIL";
                status = SendMailStatus.ErrorInvalidEmail;
            }
            else
            {
                try
                {
                    // The tag is added before the download and before the PDF test, so the page
                    // and its PDF both render for that recipient: "/mail/x" becomes
                    // "/mail/x?tag=…", and "/mail/x?a=1" becomes "/mail/x?a=1&tag=…".
                    if (tag != Guid.Empty)
                        url += (url.Contains("?") ? "&" : "?") + "tag=" + tag;

                    using (var message = MessageFromUrl(url, subject))
                    {
                        // The page's address asks for a PDF of itself (pdf=true, the gift card): named after the
                        // communication (the page's title).
                        if (Regex.IsMatch(url, @"[?&]pdf=true(&|$)"))
                            message.Attachments.Add(new Attachment(new MemoryStream(new Oblelor.Server.Reports.Pdf.PdfGeneratorFromMicroService().FromUri(new Uri(FullUrl(url)))),
                                message.Subject + ".pdf", "application/pdf"));
                        // The PDF is fetched from the same full URL, tag included, in a second
                        // request; disposing the message disposes the attachment and its stream.
                        foreach (var address in to)
                            message.To.Add(address);
                        if (bcc != null)
                            foreach (var address in bcc.Where(a => a != null))
                                message.Bcc.Add(address);
                        // A malformed emailFrom throws here and ends in the catch below with the
                        // status Exception.
                        if (!string.IsNullOrWhiteSpace(emailFrom))
                            message.From = new MailAddress(emailFrom);
                        if (tag != Guid.Empty)
                            message.Headers.Add("X-Campaign-Recipient", tag.ToString());

                        // This overload logs every attempt itself and catches its own errors, so
                        // the catch below mostly sees download, PDF or build failures, and each
                        // attempt is logged once.
                        status = Send(message, out error);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Failed to render the e-mail " + url, ex);
                    error = ex.Message;
                    status = ex is WebException ? SendMailStatus.ErrorWeb : SendMailStatus.Exception;
                    Log(new EmailLog
                    {
                        DateTime = DateTime.UtcNow,
                        SendTo = string.Join(", ", to.Select(a => a.ToString())),
                        Title = subject ?? url,
                        SmtpServer = ServerName(Smtp),
                        Status = status,
                        Error = error
                    });
                }
            }

            // The row is updated on success, failure and missing address alike.
            if (tag != Guid.Empty)
                SaveRecipientResult(tag, status, error);

            return status;
        }

        /// <summary>
        /// A failure to save is only logged, so the status of the send is still returned; an
        /// unknown tag updates nothing.
        /// </summary>
        static void SaveRecipientResult(Guid tag, SendMailStatus status, string error)
        {
            try
            {
                var recipient = Newsletter.CampaignRecipient.Select(tag);
                if (recipient == null) return;
                // Local time here, while the e-mail log holds UTC.
                recipient.DateSent = DateTime.Now;
                recipient.Status = status;
                recipient.Error = error;
                recipient.Save();
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Failed to save the result of the e-mail of recipient " + tag, ex);
            }
        }

        /// <summary>
        /// Sends the page to the customer's addresses; with bcc, a blind copy also goes to the
        /// given addresses (the store's).
        /// </summary>
        public static void SendToCustomer(string url, Pos.Shared.Customer customer, out string error, bool bcc, MailAddress[] bccAddresses)
        {
            if (customer == null)
            {
                error = "NO CUSTOMER";
                return;
            }

            var to = SplitEmail(customer.Email, customer.Name);
            var status = Send(url, Guid.Empty, to, null, out error, null, bcc ? bccAddresses : null);
            // Makes error non-null whenever the status is not a success, e.g. "ErrorWeb".
            if (error == null && !IsSuccess(status))
                error = status.ToString();
        }

        #endregion

        #region Send a message

        static bool IsSuccess(SendMailStatus status)
        {
            // Four statuses count as sent; SendGrid's accepted answer gives MessageQueued.
            return status == SendMailStatus.Ok || status == SendMailStatus.MessageQueued || status == SendMailStatus.Sucess || status == SendMailStatus.RequestedMailActionOkayCompleted;
        }

        static string ServerName(SmtpConfiguration smtp) => smtp.UseSendGrid ? "SendGrid" : smtp.Server;

        /// <summary>
        /// Sends the message (with its attachments), completing what it lacks from the settings:
        /// the sender, the from and reply-to addresses. When the settings name a test address,
        /// every e-mail goes to it instead of its recipients. error is null when sent.
        /// </summary>
        public static SendMailStatus Send(MailMessage message, out string error)
        {
            var stopwatch = Stopwatch.StartNew();
            var smtp = Smtp;
            var settings = Pos.Shared.Settings.Current;
            error = null;
            SendMailStatus status;

            var log = new EmailLog
            {
                DateTime = DateTime.UtcNow,
                Title = message.Subject,
                SmtpServer = ServerName(smtp)
            };

            try
            {
                // The sender is filled in before the log reads message.From; an empty From and
                // settings e-mail throws in MailAddress and ends as Exception.
                if (message.From == null)
                {
                    var from = !string.IsNullOrWhiteSpace(smtp.From) ? smtp.From : settings.Email;
                    message.From = new MailAddress(from, settings.Name);
                }
                if (message.Sender == null && !string.IsNullOrWhiteSpace(smtp.Sender))
                    message.Sender = new MailAddress(smtp.Sender);
                if (message.ReplyToList.Count == 0 && !string.IsNullOrWhiteSpace(smtp.ReplyTo))
                    message.ReplyToList.Add(smtp.ReplyTo);

                // CC and Bcc are cleared too, so no copy reaches a real address; this runs before
                // the log, which then shows the test address. A test field with no valid address
                // leaves no recipient and gives "NO EMAIL".
                if (!string.IsNullOrWhiteSpace(smtp.Test))
                {
                    message.To.Clear();
                    message.CC.Clear();
                    message.Bcc.Clear();
                    foreach (var address in SplitEmail(smtp.Test))
                        message.To.Add(address);
                }

                log.SendFrom = message.From.ToString();
                log.SendTo = string.Join(", ", message.To.Select(a => a.ToString()));

                // Checked after the test redirect, so it also covers a test field with no valid
                // address.
                if (message.To.Count == 0 && message.CC.Count == 0 && message.Bcc.Count == 0)
                {
                    error = "NO EMAIL";
                    status = SendMailStatus.ErrorInvalidEmail;
                }
                else if (smtp.UseSendGrid)
                {
                    status = SendWithSendGrid(smtp, message, out error);
                }
                else
                {
                    status = SendWithSmtp(smtp, message);
                }
            }
            catch (SmtpException ex)
            {
                error = ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
                // An SMTP reply code of 400 or more that SendMailStatus also defines is kept as it
                // is, e.g. 550. Lower codes, such as GeneralFailure (-1) on a failed connection,
                // fall to the inner exception: socket or IO errors mean the server could not be
                // reached.
                status = Enum.IsDefined(typeof(SendMailStatus), (int)ex.StatusCode) && (int)ex.StatusCode >= 400
                    ? (SendMailStatus)(int)ex.StatusCode
                    : ex.InnerException is System.Net.Sockets.SocketException || ex.InnerException is IOException
                        ? SendMailStatus.ErrorCannotConnectToServer
                        : SendMailStatus.ErrorSystemMailFailedToSend;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                error = ex.Message;
                status = SendMailStatus.ErrorSocket;
            }
            catch (FormatException ex)
            {
                // Raised by MailAddress on a malformed sender or reply-to address of the settings.
                error = ex.Message;
                status = SendMailStatus.ErrorInvalidEmail;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                status = SendMailStatus.Exception;
            }

            log.Status = status;
            log.Error = error;
            // Seconds for the whole attempt, SendGrid call included, to two decimals: 1.2345 s is
            // logged as 1.23.
            log.Duration = Math.Round(stopwatch.Elapsed.TotalSeconds, 2);
            Log(log);

            return status;
        }

        static void Log(EmailLog log)
        {
            LogFile.LogJson(LogName, log, true, true);
        }

        static SendMailStatus SendWithSmtp(SmtpConfiguration smtp, MailMessage message)
        {
            using (var client = new SmtpClient(smtp.Server, smtp.Port))
            {
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.EnableSsl = smtp.SSL;
                if (!string.IsNullOrWhiteSpace(smtp.Username))
                {
                    client.UseDefaultCredentials = false;
                    client.Credentials = new NetworkCredential(smtp.Username, smtp.Password);
                }
                // Failures throw and are mapped by the caller; reaching the return means the
                // server took the message.
                client.Send(message);
            }
            return SendMailStatus.Ok;
        }

        /// <summary>
        /// The SendGrid API key: the company's own (the password of the SMTP settings), or the
        /// generic account's (appSettings "SendGridApiKey").
        /// </summary>
        static string SendGridApiKey(SmtpConfiguration smtp)
        {
            return smtp.UseSendGridWithGenericAccount ? ConfigurationManager.AppSettings["SendGridApiKey"] : smtp.Password;
        }

        static SendGrid.Helpers.Mail.EmailAddress ToSendGrid(MailAddress address)
        {
            // An empty display name becomes null, so SendGrid gets the bare address.
            return new SendGrid.Helpers.Mail.EmailAddress(address.Address, string.IsNullOrEmpty(address.DisplayName) ? null : address.DisplayName);
        }

        static SendMailStatus SendWithSendGrid(SmtpConfiguration smtp, MailMessage message, out string error)
        {
            error = null;
            var msg = new SendGrid.Helpers.Mail.SendGridMessage
            {
                From = ToSendGrid(message.From),
                Subject = message.Subject
            };
            if (message.IsBodyHtml)
                msg.HtmlContent = message.Body;
            else
                msg.PlainTextContent = message.Body;

            msg.AddTos(message.To.Select(ToSendGrid).ToList());
            if (message.CC.Count > 0)
                msg.AddCcs(message.CC.Select(ToSendGrid).ToList());
            if (message.Bcc.Count > 0)
                msg.AddBccs(message.Bcc.Select(ToSendGrid).ToList());
            if (message.ReplyToList.Count > 0)
                msg.ReplyTo = ToSendGrid(message.ReplyToList[0]);

            var tag = message.Headers["X-Campaign-Recipient"];
            if (!string.IsNullOrEmpty(tag))
                msg.AddCustomArg("tag", tag);

            foreach (var attachment in message.Attachments)
            {
                using (var ms = new MemoryStream())
                {
                    // Copies from the stream's current position to its end.
                    attachment.ContentStream.CopyTo(ms);
                    msg.AddAttachment(attachment.Name, Convert.ToBase64String(ms.ToArray()), attachment.ContentType?.MediaType);
                }
            }

            var client = new SendGrid.SendGridClient(SendGridApiKey(smtp));
            // Blocks until SendGrid answers; a 2xx only means it accepted the message, hence
            // MessageQueued rather than Ok.
            var response = client.SendEmailAsync(msg).GetAwaiter().GetResult();
            var code = (int)response.StatusCode;
            if (code >= 200 && code < 300)
                return SendMailStatus.MessageQueued;

            // E.g. "SendGrid 401 Unauthorized: " followed by the body of the answer.
            error = $"SendGrid {code} {response.StatusCode}: " + response.Body?.ReadAsStringAsync().GetAwaiter().GetResult();
            return SendMailStatus.ErrorWeb;
        }

        #endregion
    }
}
