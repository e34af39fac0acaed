using System;

namespace Pos.Shared
{
    public static class PaymentModeUtil
    {
        public const string DictionnaryPrefix = "Payment";

        /// <summary>
        /// Unparsable names are returned unchanged.
        /// </summary>
        public static string ToString(string strMethod)
        {
            PaymentMethod method;
            if (System.Enum.TryParse(strMethod, out method))
                return ToString(method);
            return strMethod;
        }

        public static string ToString(PaymentMethod method)
        {
            if (method == PaymentMethod.SecurityDeposit)
                return Translation.GetText("SecurityDeposit");

            // Card brand names are shown as-is, untranslated.
            if (method == PaymentMethod.Visa || method == PaymentMethod.MasterCard || method == PaymentMethod.Amex)
                return method.ToString();

            // Other methods are looked up in translations under the "Payment" prefix, e.g.
            // "PaymentCash".
            return Translation.GetText(DictionnaryPrefix + method.ToString());
        }


        public static bool IsCreditCard(string paymentMode)
        {
            // Enum.Parse throws on an unknown name, unlike the ToString overload.
            return IsCreditCard((PaymentMethod)Enum.Parse(typeof(PaymentMethod), paymentMode));
        }
        /// <summary>
        /// Online transactions count as credit cards here.
        /// </summary>
        public static bool IsCreditCard(this PaymentMethod paymentMode)
        {
            return paymentMode == PaymentMethod.CreditCard
                || paymentMode == PaymentMethod.DebitCard
                || paymentMode == PaymentMethod.InternetTransaction;
        }

        public static bool IsCard(this PaymentMethod paymentMode)
        {
            // POS terminal payments count as cards but not as credit cards.
            return paymentMode == PaymentMethod.POS || IsCreditCard(paymentMode);
        }
        public static bool IsCashRelated(this PaymentMethod paymentMode)
        {
            // Credit notes are grouped with cash.
            return paymentMode == PaymentMethod.Cash || paymentMode == PaymentMethod.Creditnote;
        }
    }
}
