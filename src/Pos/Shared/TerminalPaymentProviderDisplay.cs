namespace Pos.Shared
{
    public class TerminalPaymentProviderDisplay
    {
        public TerminalPaymentProvider Provider { get; set; }

        public TerminalPaymentProviderDisplay()
        {
        }


        public TerminalPaymentProviderDisplay(TerminalPaymentProvider t)
        {
            this.Provider = t;
        }

        /// <summary>
        /// Only None and FirstData have custom labels; other providers show their enum name.
        /// </summary>
        public override string ToString()
        {
            switch (this.Provider)
            {
                case TerminalPaymentProvider.None:
                    return "Aucun";
                case TerminalPaymentProvider.FirstData:
                    return "First Data";
            }
            return this.Provider.ToString();
        }
    }
}
