/*
 * Supplier order states start at 1, so the zero default matches no member.
 */
namespace Pos.Shared
{
    public enum SupplierOrderStatus
    {
        Waiting = 1,
        Received = 2,
        Canceled = 3
    }
}
