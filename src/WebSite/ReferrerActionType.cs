/*
 * Referrer actions start at 1, so the zero default matches neither member.
 */
namespace WebSite
{
    public enum ReferrerActionType
    {
        EntryPoint = 1,
        AddToCart = 2
    }
}
