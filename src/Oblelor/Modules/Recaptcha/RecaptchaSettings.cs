using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;

namespace Oblelor.Modules.Recaptcha
{
    /// <summary>
    /// reCAPTCHA keys and switch, stored as JSON in private settings.
    /// </summary>
    public class RecaptchaSettings
    {
        public bool Enable { get; set; }
        public string SiteKey { get; set; }
        public string SecretKey { get; set; }

        public bool Validate(string endUserResponse)
        {
            var webClient = new WebClient();
            // The user response is escaped and an absent response is sent as empty text.
            var jsonResponse = webClient.DownloadString("https://www.google.com/recaptcha/api/siteverify?secret=" + SecretKey + "&response=" + Uri.EscapeDataString(endUserResponse ?? ""));
            var obj = JsonConvert.DeserializeObject<ReCaptchaValidate>(jsonResponse);

            // A body that does not deserialize is logged raw and raised, rather than treated as a
            // failed check.
            if (obj == null)
            {
                Pos.LogFile.Log("recaptcha-error", jsonResponse);
                throw new Exception($"Unexpected response from Google: {jsonResponse}");
            }

            Pos.LogFile.LogJson("recaptcha", obj);
            // Only the success flag decides; error codes are logged but not inspected.
            return obj.Success;
        }
    }

    public static class RecaptchaSettingsExt
    {
        public const string SettingsKey = "Recaptcha";

        public static RecaptchaSettings GetRecaptchaSettings(this ISettingsServer settings)
        {
            var json = settings.GetPrivate(SettingsKey);
            // Absent or empty settings give a disabled default instance, never null.
            if (json == null) return new RecaptchaSettings();

            return JsonConvert.DeserializeObject<RecaptchaSettings>(json) ?? new RecaptchaSettings();
        }

        public static void SetRecaptchaSettings(this ISettingsServer settings, RecaptchaSettings recaptchaSettings)
        {
            var json = JsonConvert.SerializeObject(recaptchaSettings);
            settings.SetPrivate(SettingsKey, json);
        }
    }

    public class ReCaptchaValidate
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("error-codes")]
        public List<string> ErrorCodes { get; set; }
    }
}
