using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Oblelor.Email
{
    /// <summary>
    /// Fields marked EmitDefaultValue false are omitted when empty or zero; the booleans are always
    /// written.
    /// </summary>
    [DataContract]
    public class SmtpConfiguration
    {
        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int Port { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool SSL { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Username { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Password { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool UseSendGrid { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool UseSendGridWithGenericAccount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Sender { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string From { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ReplyTo { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Test { get; set; }

        public SmtpConfiguration()
        {
            // Default port 587 when none is given.
            Port = 587;
        }

        public static SmtpConfiguration Parse(string str)
        {
            SmtpConfiguration result = null;
            if (!string.IsNullOrWhiteSpace(str))
            {
                try
                {
                    result = JsonConvert.DeserializeObject<SmtpConfiguration>(str);
                    // Port 587 forces SSL on, whatever the stored value says.
                    if (result != null && result.Port == 587)
                    {
                        result.SSL = true;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Failed to parse SMTP configuration", ex);
                }
            }

            // Empty or invalid input gives a default configuration, never null.
            return result ?? new SmtpConfiguration();
        }
    }
}
