/*
 * Turns an error or message into one text entry and appends it to App_Data\logs\log.txt under the
 * application's base directory. Log first drops a fixed set of exception types and messages. It
 * then builds the entry: machine, time, formatted message, the exception as JSON, request details,
 * the exception chain from DumpException, and posted form fields with sensitive values masked by
 * IsSensitiveKey. Exceptions are then emailed, skipping any whose stack-trace hash is in the
 * shared _lastEmailHashes set. Logging and mail failures are swallowed.
 */
using Pos.Shared;
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Web;
using System.Collections.Generic;
using Newtonsoft.Json;

public static class ExceptionLog
{
	private const string LogFileFilename = "log.txt";

	private static readonly string[] SensitiveKeyParts = { "password", "passwd", "pwd", "card", "cvv", "cvd", "pin", "secret", "token" };

	public static void Log(string messageTemplate, Exception ex = null, params object[] messageParameters)
	{
		if (ex != null)
		{
			var exType = ex.GetType();
			// Matching exceptions return here, so they are neither written nor emailed.
			if (exType == typeof(HttpRequestValidationException) ||
				exType == typeof(ThreadAbortException) ||
				exType == typeof(SmtpFailedRecipientException) ||
				exType == typeof(SmtpException) ||
				ex.Message.Contains("Request timed out") ||
				ex.Message.Contains("dangerous Request.Path") ||
				ex.Message.Contains("EnableEventValidation"))
			{
				return;
			}
		}

		StringBuilder stringBuilder = new StringBuilder();
		try
		{
			string logFolder = AppDomain.CurrentDomain.BaseDirectory + @"App_Data\logs\";
			Util.CreateFolderIfNeeded(logFolder);
			string logFile = logFolder + LogFileFilename;

			stringBuilder.AppendLine("-------------------------------------------" + Environment.MachineName);
			stringBuilder.AppendLine("Exception occurred on " + DateTime.Now);
			if (ex != null) stringBuilder.AppendLine("Type: " + ex.GetType());
			stringBuilder.AppendLine(Oblelor.Exceptions.ErrorInformation.Format(messageTemplate, messageParameters));
			if (ex != null)
			{
				try
				{
					// If serialization throws, the entry is still written without the JSON.
					stringBuilder.AppendLine(JsonConvert.SerializeObject(ex, Newtonsoft.Json.Formatting.Indented));
				}
				catch (Exception)
				{
				}
			}

			if (HttpContext.Current != null && HttpContext.Current.Request != null)
			{
				if (HttpContext.Current.Request.RawUrl.EndsWith(".ascx"))
				{
					// Returning here, before the file append, means requests for .ascx URLs leave
					// nothing in the log and send no email.
					return; //Just noise.
				}
				stringBuilder.Append(HttpContext.Current.Request.RequestType);
				stringBuilder.AppendLine(" from Web site: " + HttpContext.Current.Request.Url);
				stringBuilder.AppendLine(" RawUrl: " + HttpContext.Current.Request.RawUrl);
				if (HttpContext.Current.Request.UrlReferrer != null)
				{
					stringBuilder.AppendLine("Referral: " + HttpContext.Current.Request.UrlReferrer);
				}
				stringBuilder.AppendLine("UserAgent: " + HttpContext.Current.Request.UserAgent);
                stringBuilder.AppendLine("IP: " + HttpContext.Current.Request.UserHostAddress);
            }
			// With a null exception this appends the caller's current stack trace instead.
			DumpException(stringBuilder, ex);

			if (HttpContext.Current != null && HttpContext.Current.Request != null && HttpContext.Current.Request.Form.Keys.Count > 0)
			{
				stringBuilder.AppendLine("Post Information");
				foreach (var item in HttpContext.Current.Request.Form.Keys)
				{
					string key = item as string;
					// Matching is by substring after lowercasing, so "CardNumber" and "Spinner"
					// both show as "***"; a null key is never masked.
					string value = IsSensitiveKey(key) ? "***" : HttpContext.Current.Request.Form[key];
					stringBuilder.AppendLine(item + ": " + value);
				}
			}

			try
			{
				File.AppendAllText(logFile, stringBuilder.ToString(), Encoding.UTF8);
			}
			catch (Exception e)
			{
				// The failure note goes at the top of the text, so it still reaches the email
				// below.
				stringBuilder.Insert(0, "FAILED TO WRITE TO LOG!! " + e.Message);
			}

			// Send email on exception, skipping recently emailed exceptions if possible

			if (ex != null)
			{
				// Exceptions thrown from the same place share a stack-trace hash; a null stack
				// trace hashes as 0.
				int hash = ex.StackTrace?.GetHashCode() ?? 0;
				// The lock keeps concurrent requests from checking and changing the shared set at
				// the same time; the email is sent while it is held.
				lock (_lastEmailHashes)
				{
					if (_lastEmailHashes.Contains(hash)) return;
					SendErrorEmail(ex.Message, stringBuilder.ToString());
					// The set is cleared once it holds six hashes, so after six distinct
					// exceptions any earlier one can be emailed again.
					if (_lastEmailHashes.Count > 5) _lastEmailHashes.Clear();
					_lastEmailHashes.Add(hash);
				}
			}
		}
		catch
		{
			// Ignore logging errors, otherwise they will cause infinite error loop
		}
	}

	/// <summary>
	/// Sends through an SMTP server on localhost, with the subject prefixed by the configured
	/// domain in brackets.
	/// </summary>
	public static void SendErrorEmail(string title, string message)
	{
		try
		{
			var host = "localhost";
			var fromAddress = "error@possite.example";
			var toAddress = "support@possite.example";

			var smtpClient = new SmtpClient(host);
			smtpClient.Send(fromAddress, toAddress, $"[{Settings.Current.Domain}] {title}", message);
		}
		catch (Exception)
		{
			// Ignore logging errors, otherwise they will cause infinite error loop
		}
	}

	/// <summary>
	/// Returns true when the lowercased key contains any entry of SensitiveKeyParts.
	/// </summary>
	private static bool IsSensitiveKey(string key)
	{
		if (string.IsNullOrEmpty(key)) return false;
		string lowerKey = key.ToLowerInvariant();
		foreach (var part in SensitiveKeyParts)
		{
			if (lowerKey.Contains(part)) return true;
		}
		return false;
	}

	/// <summary>
	/// Recurses through InnerException, so each nested exception's message, type and stack trace
	/// follow under an "[Inner exception]" marker.
	/// </summary>
	private static void DumpException(StringBuilder sb, Exception ex)
	{
		if (ex != null)
		{
			sb.AppendLine(string.Format("{0} [{1}]", ex.Message, ex.GetType()));
			if (ex.StackTrace != null)
			{
				sb.AppendLine(ex.StackTrace);
			}

			if (ex.InnerException != null)
			{
				sb.AppendLine("[Inner exception]");
				DumpException(sb, ex.InnerException);
			}
		}
		else // Include where log was called for debugger purpose not for user reading
		{
			sb.AppendLine(Environment.StackTrace);
		}
	}

	private static HashSet<int> _lastEmailHashes = new HashSet<int>();
}
