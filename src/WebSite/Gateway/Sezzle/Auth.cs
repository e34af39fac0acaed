using Oblelor;
using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.Net.Http;
using WebSite.Gateway.Sezzle;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Serialized as the JSON body of the authentication request, so the key pair is sent in it.
    /// </summary>
    public class Auth  {
        //POST / v2 / authentication

        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        [JsonProperty("private_key")]
        public string PrivateKey { get; set; }

        // Environment
        public bool SandBox { get; set; }

        public Auth(string publicKey, string privateKey, bool sandbox) {
            PublicKey = publicKey;
            PrivateKey = privateKey;
            SandBox = sandbox;
        }

        /// <summary>
        /// A new token is requested on each call; the expiration date in the reply is not kept.
        /// </summary>
        public string Authenticate() {
            var wp = new WebPostHelper();
            var r = wp.Post<AuthenticationResponse>(Helper.GetUrl("authentication"), this);
            return r.Token;
        }
    }
}
