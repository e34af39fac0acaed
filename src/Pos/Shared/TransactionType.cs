/*
 * Transaction kinds as combinable bit flags; All = 2047 is the sum of all eleven bits from 1
 * through 1024.
 */
namespace Pos.Shared
{
    [System.Flags]
    public enum TransactionType
    {
        Sales = 1,
        ReStock = 2,
        Transfer = 4,
        Adjustement = 8,
        SupplierOrder = 16,
        PettyCash = 32,
        Inventory = 64,
        Rma = 128,
        Creativity = 256,
        Invoice = 512,
        Payment = 1024,
        All = 2047
    }
}
