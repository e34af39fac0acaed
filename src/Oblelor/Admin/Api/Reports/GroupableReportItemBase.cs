namespace Oblelor.Admin.Api.Reports
{
    /// <summary>
    /// Shared key and labels for report rows; Identifier must be unique per row in a report.
    /// </summary>
    public class GroupableReportItemBase
    {
        public string Identifier;
        public string Group;
        public string SubGroup;

        public GroupableReportItemBase(string identifier, string group, string subGroup = null)
        {
            this.Identifier = identifier;
            this.Group = group;
            this.SubGroup = subGroup;
        }
    }
}
