using System.Web;

namespace WebSite
{
    /// <summary>
    /// Builds site-relative links under a language segment, such as "/fr/POS_Caisse.aspx".
    /// </summary>
    public static class OnlineCart
    {
        /// <summary>
        /// When lang is null the current culture's language is used; an empty string is kept as is
        /// and yields "//Confirmation.aspx".
        /// </summary>
        public static string GetConfirmationUrl(string lang = null)
        {
            if (lang == null)
            {
                lang = Oblelor.Culture.Lang;
            }
            return "/" + lang + "/Confirmation.aspx";
        }

        public static string GetCartUrl(string lang = null)
        {
            if (lang == null)
            {
                lang = Oblelor.Culture.Lang;
            }
            return "/" + lang + "/POS_Sommaire.aspx";
        }

        public static string GetCheckoutUrl(string lang = null)
        {
            if (lang == null)
            {
                lang = Oblelor.Culture.Lang;
            }
            return "/" + lang + "/POS_Caisse.aspx";
        }

        public static string GetPaymentPage(string lang = null)
        {
            if (lang == null)
            {
                lang = Oblelor.Culture.Lang;
            }
            return "/" + lang + "/Payment.aspx";
        }
    }
}
