using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Employees;

/// <summary>
/// Every customer group as id and label, for holders of the Report permission.
/// </summary>
public class AdminApiCustomerGroups : AdminApiBaseJson<Nothing, IEnumerable<AdminApiCustomerGroups.GroupIdAndName>>
{
    public class GroupIdAndName
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public GroupIdAndName(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public AdminApiCustomerGroups()
        : base(Permission.Report, "/admin/api/customer-groups")
    {
    }

    public override IEnumerable<GroupIdAndName> Process(Nothing input)
    {
        // Sorted by Name, but the label comes from ToString, so the labels may not read
        // alphabetically.
        return from e in Db.Groups.Find()
               orderby e.Name
               select new GroupIdAndName(e.Id, e.ToString());
    }
}
