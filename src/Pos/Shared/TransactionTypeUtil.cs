namespace Pos.Shared
{
    public static class TransactionTypeUtil
    {
        public static string ToString(TransactionType type)
        {
            switch (type)
            {
                case TransactionType.SupplierOrder:
                    return Translation.GetText(nameof(SupplierOrder));
                case TransactionType.Sales:
                    return "Vente";
                case TransactionType.Adjustement:
                    return "Ajustement d'inventaire";
                case TransactionType.ReStock:
                    return "Réception de marchandises";
                case TransactionType.Transfer:
                    return "Transfert entre magasins";
                case TransactionType.PettyCash:
                    return "Petite Caisse";
                case TransactionType.Inventory:
                    return "Inventaire";
                case TransactionType.Rma:
                    return "Retour de marchandises au fabricant";
                case TransactionType.Creativity:
                    return "Création";
                case TransactionType.Invoice:
                    return Translation.GetText("TransactionTypeInvoice");
                case TransactionType.Payment:
                    return Translation.GetText("TransactionTypePaiement");
                default:
                    return type.ToString();
            }
        }

        public static string Title(TransactionType type)
        {
            // Looks up the translation key formed by the enum name plus "Title", such as
            // "SalesTitle".
            return Translation.GetText(type.ToString() + "Title");
        }
        /// <summary>
        /// Returns true for Sales and Inventory; Invoice does not match despite the name.
        /// </summary>
        public static bool IsSalesOrInvoice(TransactionType transactionType)
        {
            return transactionType == TransactionType.Sales || transactionType == TransactionType.Inventory;
        }
    }


}
