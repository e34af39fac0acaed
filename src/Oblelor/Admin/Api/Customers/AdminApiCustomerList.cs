using System.Collections.Generic;
using Oblelor.Api;
using eSELECTplus_dotNet_API;
using Pos.Shared;
using WebSite;
using WebSite.Api;

namespace Oblelor.Admin.Api.Customers
{
    /// <summary>
    /// Returns every customer unfiltered, with no paging.
    /// </summary>
    public class AdminApiCustomerList : AdminApiBaseJson<Nothing, List<CustomerDataApi>>
    {
        public AdminApiCustomerList() : base(Permission.AdminReport, "/admin/customers/list")
        {
        }

        public override List<CustomerDataApi> Process(Nothing input)
        {
            List<CustomerDataApi> result = new List<CustomerDataApi>();
            foreach(var t in Db.Customers.Find())
            {
                result.Add(new CustomerDataApi(t));
            }
            return result;
        }
    }

    /// <summary>
    /// Shared by the list and the group update; for the update, only Id and Groups are read.
    /// </summary>
    public class CustomerDataApi
    {
        public int Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Phone { get; set; }

        public string Cell { get; set; }

        public string Email { get; set; }

        public HashSet<int> Groups { get; set; }

        public CustomerDataApi() { }

        public CustomerDataApi(Customer customer)
        {
            Id = customer.Id;
            FirstName = customer.FirstName;
            LastName = customer.LastName;
            Phone = customer.Phone;
            Cell = customer.Cell;
            Email = customer.Email;
            // The customer's set is assigned as is, not copied.
            Groups = customer.IdGroups;
        }
    }
}
