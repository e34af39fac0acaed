using Oblelor;
using Pos;
using Pos.Shared;
using System.Collections.Specialized;
using System.Net.Http;

namespace WebSite.Gateway.Sezzle {
    public static class Helper {
        /// <summary>
        /// Authenticates again on every call and sends the token as a Bearer header.
        /// </summary>
        public static T Call<T>(string method, object obj) {
            var settings = Settings.Current;
            var auth = new Auth(settings.SezzelPublicKey, settings.SezzelPrivateKey, settings.SezzelSandBox);
            string token = auth.Authenticate();

            var header = new NameValueCollection();
            header.Add("Authorization", "Bearer " + token);
            var wp = new WebPostHelper();
            return wp.Post<T>(GetUrl("session"), obj, header);
        }

        public static string GetUrl(string method, bool? sandbox = null) {
            if (sandbox == null) sandbox = Settings.Current.SezzelSandBox;
            // Sandbox adds a "sandbox." prefix to the host. The method name is appended after
            // "/v2/".
            return @"https://" + ((bool)sandbox ? @"sandbox." : "") + @"gateway.sezzle.com/v2/" + method;
        }

        public static void Log(string s) {
            LogFile.Log("seezle", s, true, true);
        }
    }
}
