using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;
using WebSite;
using WebSite.Admin;
using WebSite.Api;
using Oblelor.Admin.Api.Reports;
using Newtonsoft.Json;

namespace Oblelor.Admin.Api.Customers
{
    public class CustomerReport
    {
        public decimal AmountPurchase { get; set; }
        public int NumberInvoices { get; set; }
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Cell { get; set; }
        public string Address1 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public int Points { get; set; }
        public DateTime LastTransaction { get; set; }
        public bool Subscribe { get; set; }
        public DateTime DateCreated { get; set; }
        public string Birthday { get; set; }
        public string BirthdayYear { get; set; }
        public string Notes { get; set; }
        public string Groups { get; set; }
        public bool Newsletter { get; set; }

        /// <summary>
        /// Filled only while building the report and read by the CSV export; JsonIgnore keeps it
        /// out of the JSON response.
        /// </summary>
        [JsonIgnore] public List<Transaction> Transactions; // Used for Extensions. Never shared.

        public CustomerReport(Customer customer)
        {
            this.Id = customer.Id;
            this.FirstName = customer.FirstName;
            this.LastName = customer.LastName;
            this.Company = customer.Company;
            this.Name = customer.Name;
            this.Email = customer.Email;
            this.Phone = customer.Phone;
            this.Cell = customer.Cell;

            var a = customer.GetBillingAddress();
            this.Address1 = a.Streets;
            this.City = a.Locality;
            this.State = a.Region;
            this.Country = a.Country;
            this.PostalCode = a.PostalCode;

            this.Points = customer.Points;
            this.LastTransaction = customer.DateLastTransaction.Date;
            this.Subscribe = customer.Newsletter;
            this.DateCreated = customer.DateCreated.Date;

            // MinValue marks an unknown birthday, leaving both birthday fields null.
            if (customer.BirthDay != DateTime.MinValue )
            {
                if (Settings.Current.DisableBirthdayDay)
                {
                    this.Birthday = customer.BirthDay.ToString("MM");
                }
                else
                {
                    this.Birthday = customer.BirthDay.ToString("MM-dd");
                }

                if (Settings.Current.EnableBirthdayYear)
                {
                    // Years of 1900 or earlier are treated as unknown, so only month and day are
                    // shown.
                    if (customer.BirthDay.Year > 1900)
                    {
                        this.BirthdayYear = customer.BirthDay.ToString("yyyy");
                    }
                }
            }

            this.Notes = customer.Notes;
            // Groups with id 1 or lower are left out of the joined names.
            this.Groups = string.Join(", ", customer.Groups.Where(g => g.Id > 1).Select(g => g.Name));
            Newsletter = customer.Newsletter;
        }
    }

    /// <summary>
    /// Make a filter to apply to the customer report
    /// </summary>
    public class Filter
    {
        public string from { get; set; }

        public string to { get; set; }
        public HashSet<int> idGroup { get; set; }
        public HashSet<int> idStoreFilter { get; set; }
        public HashSet<int> brands { get; set; }

        public string product { get; set; }

        public string idProducts { get; set; }

        public HashSet<int> stores { get; set; }

        public HashSet<int> employees { get; set; }

        public int idProduct { get; set; }
        
        public bool interest { get; set; }

        public bool online { get; set; }

        public decimal minAmount { get; set; }
    }

    /// <summary>
    /// Get a list of all customers with their corresponding amount spent over a period of time.
    /// </summary>
    public class AdminApiCustomerReport : ApiObjectWithSession<Filter, List<CustomerReport>>
    {
        public AdminApiCustomerReport()
            : base("Api/Customers")
        {
        }

        public override List<CustomerReport> Process(Filter filter)
        {
            // With a product and interest, the report lists the customers waiting for a restock of
            // that product and ignores every other filter.
            if (filter.idProduct != 0 && filter.interest)
            {
                var notifyResult = new List<CustomerReport>();
                var product = Product.Cache(filter.idProduct);
                var idCustomerNotify = product?.IdCustomerNotifyReStock;
                if (idCustomerNotify is object)
                {
                    foreach (int idCustomer in idCustomerNotify)
                    {
                        var customer = Db.Customers.Get(idCustomer);
                        if (customer is object) notifyResult.Add(new CustomerReport(customer));
                    }
                }
                return notifyResult;
            }

            IReadOnlyList<Customer> customers = Db.Customers.Find();

            //applied search filters on the customers to search only a certain category
            if (filter.idGroup != null)
            {
                // Customers with no groups never match a group filter.
                customers = customers.Where(c => c.IdGroups != null && c.IdGroups.Intersect(filter.idGroup).Any()).ToList();
            }

            AdminReportUtil.GetDateFromTo(filter.from, filter.to, out DateTime from, out DateTime to);
            HashSet<int> idsProducts = new HashSet<int>();
            if (filter.idProduct != 0) idsProducts.Add(filter.idProduct);
            if (!string.IsNullOrWhiteSpace(filter.product))
            {
                // A product code replaces any idProduct; a code matching no product returns an
                // empty report at once.
                idsProducts = new HashSet<int>(Product.FindByCode(filter.product.Trim()).Select(p => p.Id));
                if (idsProducts.Count == 0) return new List<CustomerReport>();
            }
            // idProducts, when given, overrides both idProduct and the code.
            if (filter.idProducts != null) idsProducts = Util.ParseHash(filter.idProducts);

            Dictionary<int, CustomerReport> reportsByIdCustomer = new Dictionary<int, CustomerReport>();
            foreach (Customer customer in customers)
            {
                reportsByIdCustomer.Add(customer.Id, new CustomerReport(customer));
            }

            if (filter.stores != null)
            {
                // Iterates a copy so stores can be removed from the set during the loop.
                foreach (var idStore in filter.stores.ToList())
                {
                    if (!SessionVariable.HasAccess(idStore)) filter.stores.Remove(idStore);
                }
            }

            var employeeNamesList = GetEmployeeNameList(filter);
            foreach (Transaction transaction in Transaction.Find(0, filter.stores, null, 0, 0, idsProducts, from, to, 0, TransactionType.Sales, 10000000, TransactionSearchOptions.All, filter.brands))
            {
                // Access is checked again per transaction, since a null stores filter does not
                // limit the search to allowed stores.
                if (!SessionVariable.HasAccess(transaction.IdStore)) continue;
                if (filter.online && !transaction.IsWeb) continue;

                var idCustomer = transaction.IdCustomer;
                if (idCustomer != 0 && reportsByIdCustomer.TryGetValue(idCustomer, out var data))
                {
                    // A null employee list means no employee filter; otherwise only sales by those
                    // usernames are counted.
                    if (employeeNamesList is object) if (!employeeNamesList.Contains(transaction.Employee)) continue;

                    (data.Transactions ??= new List<Transaction>()).Add(transaction);
                    transaction.EnsureExtCalculated();

                    // Amount is net of both taxes, security deposits and gift cards sold. Example:
                    // total 115, taxes 5 and 10, gift card 20 gives 80.
                    data.AmountPurchase += transaction.Total - transaction.Tax1 - transaction.Tax2 - transaction.Ext.SecurityDepositSold - transaction.Ext.GiftCardSold;
                    data.NumberInvoices++;
                }
            }

            var result = reportsByIdCustomer.Values.ToList();
            // A minAmount of 0 or less keeps every customer, including those with no purchases.
            if (filter.minAmount > 0) result.RemoveAll(s => s.AmountPurchase < filter.minAmount);
            // A brand or product filter keeps only customers with at least one matching sale;
            // without one, customers with no sales stay in the report.
            if (filter.brands != null || filter.idProducts != null || idsProducts.Count > 0) result.RemoveAll(s => s.Transactions == null);

            AddRegionInformation(result);
            return result;
        }

        private static void AddRegionInformation(List<CustomerReport> result)
        {
            if (Pos.Shared.Settings.Current.EnableRegion)
            {
                var allRegions = AdminRegion.All.ToDictionary(a => a.Id, a => a.Name);
                foreach (var customer in result)
                {
                    // Regions come from the billing city; an id of 0 or an unknown id leaves
                    // Region null.
                    var regionId = Pos.Shared.Settings.Current.GetRegionFromCity(customer.City);
                    if (regionId != 0 && allRegions.TryGetValue(regionId, out string name))
                    {
                        customer.Region = name;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no employee id resolves to a username, which turns the employee filter
        /// off.
        /// </summary>
        private HashSet<string> GetEmployeeNameList(Filter filter)
        {
            HashSet<string> result = null;
            if (filter.employees != null)
            {
                foreach (var idEmployee in filter.employees)
                {
                    var username = Db.Employees.Get(idEmployee)?.Username;
                    if (username != null)
                    {
                        if (result == null) result = new HashSet<string>();
                        result.Add(username);
                    }
                }
            }
            return result;
        }
    }
}
