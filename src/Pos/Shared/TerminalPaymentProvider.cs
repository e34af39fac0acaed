/*
 * Payment terminal provider choice; the zero default None means no provider.
 */
namespace Pos.Shared
{
    public enum TerminalPaymentProvider
    {
        None,
        FirstData,
        PaymenTree
    }
}
