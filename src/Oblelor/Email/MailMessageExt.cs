using System;
using System.IO;
using System.Net.Mail;
using System.Reflection;

namespace Oblelor.Email
{
    public static class MailMessageExt
    {
        /// <summary>
        /// https://stackoverflow.com/questions/16014235/how-to-save-mailmessage
        /// </summary>
        public static void Save(this MailMessage message, string fileName)
        {
            var assembly = typeof(SmtpClient).Assembly;
            Type MailWriter = assembly.GetType("System.Net.Mail.MailWriter");

            using (var fileStream = new FileStream(fileName, FileMode.Create))
            {
                // Get reflection info for MailWriter contructor
                ConstructorInfo mailWriterContructor =
                    MailWriter.GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(Stream) },
                        null);

                // Construct MailWriter object with our FileStream
                object mailWriter = mailWriterContructor.Invoke(new object[] { fileStream });

                // Get reflection info for Send() method on MailMessage
                MethodInfo sendMethod =
                    typeof(MailMessage).GetMethod(
                        "Send",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                // Call method passing in MailWriter
                sendMethod.Invoke(
                    message,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new object[] { mailWriter, true, true },
                    null);

                // Finally get reflection info for Close() method on our MailWriter
                MethodInfo closeMethod =
                    mailWriter.GetType().GetMethod(
                        "Close",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                // Call close method
                closeMethod.Invoke(
                    mailWriter,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new object[] { },
                    null);
            }
        }
    }
}
