using System.Collections.Generic;
using Oblelor.Api;
using Pos.Shared;
using WebSite;
using WebSite.Api;

namespace Oblelor.Admin.Api.Customers
{
    public class AdminApiCustomerUpdateGroups : AdminApiBaseJson<CustomerDataApi, bool>
    {
        public AdminApiCustomerUpdateGroups()
            : base(Permission.AdminReport, "/admin/customers/update/groups")
        {
        }

        /// <summary>
        /// Returns true only when the stored groups changed and were saved; false means nothing was
        /// written.
        /// </summary>
        public override bool Process(CustomerDataApi input)
        {
            if (input.Id == 0) throw new OblelorException("The 'Id' of the customer must be provided");

            var dbCustomer = Db.Customers.GetNotNull(input.Id);

            // Clear
            if (input.Groups == null || input.Groups.Count == 0)
            {
                if (dbCustomer.IdGroups != null)
                {
                    dbCustomer.IdGroups = null;
                    dbCustomer.Save();
                    return true;
                }
                return false;
            }

            // Set
            HashSet<int> idGroups = new();
            foreach (var id in input.Groups)
            {
                var group = Db.Groups.Get(id);
                if (group != null)
                {
                    idGroups.Add(group.Id);
                }
                else
                {
                    // Any unknown id aborts the whole update, leaving the customer unchanged.
                    throw new OblelorException("ErrorGroupNotFound", $"The group #{id} do not exist");
                }
            }

            // SetEquals ignores order, so an identical set in another order causes no save.
            if (dbCustomer.IdGroups == null || !dbCustomer.IdGroups.SetEquals(idGroups))
            {
                dbCustomer.IdGroups = idGroups;
                dbCustomer.Save();
                return true;
            }

            return false;
        }
    }
}
