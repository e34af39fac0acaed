/*
 * Limits a report to web or in-store, or to All, the zero default.
 */
namespace Pos.Shared
{
    public enum ReportScope
    {
        All,
        WebOnly,
        InStoreOnly
    }
}
