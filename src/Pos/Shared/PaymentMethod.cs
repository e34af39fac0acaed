namespace Pos.Shared
{
    /// <summary>
    /// Ways a sale is paid (kept as numbers in the payments of transactions and in the accounting
    /// settings). The ...Online ones are the web payment gateways.
    /// </summary>
    public enum PaymentMethod
    {
        None = 0,
        Cash = 1,
        CreditCard = 2,
        DebitCard = 3,
        GiftCard = 4,
        StoreCredit = 5,
        Creditnote = 6,
        Points = 7,
        Visa = 8,
        MasterCard = 9,
        Amex = 10,
        POS = 11,
        Card_POS = 12,
        Card_POS_OLD = 13,
        InternetTransaction = 14,
        Online = 15,
        Bank = 16,
        PayPal = 17,
        PaypalOnline = 18,
        PayPalPro = 19,
        Bambora = 20,
        BamboraOnline = 21,
        MonerisOnline = 22,
        Braintree = 23,
        Square = 24,
        Sezzle = 25,
        InteracTransfer = 26,
        Net30Days = 27,
        SecurityDeposit = 28,
        Unspecified = 29,
    }
}
