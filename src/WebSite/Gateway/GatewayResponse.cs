using Pos.Shared;

namespace WebSite.Gateway {
    /// <summary>
    /// Result of a gateway step: where to send the user, and the validation.
    /// </summary>
    public class GatewayResponse {
        /// <summary>
        /// Where to redirect the user
        /// </summary>
        public string RedirectUrl;
        public OnlineCardValidation Validation;
    }
}
