using System.Collections.Generic;
using System.IO;
using WebSite;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Writes the customer CSV: one row per customer with an email, 28 columns matching the header
    /// order.
    /// </summary>
    public class ProbanceExportCustomer
    {
        private readonly IDatabase _db;
        private readonly IReadOnlyList<Customer> _customers;
        private readonly ProbanceSettings _settings;

        public ProbanceExportCustomer(IDatabase db, IReadOnlyList<Customer> customers, ProbanceSettings settings)
        {
            _db = db;
            _customers = customers;
            _settings = settings;
        }

        public void GenerateFile(MemoryStream stream)
        {
            Culture.Lang = _settings.Lang;
            var csv = new CsvWriter(stream);
            csv.Separator = ';';
            csv.WriteRecords(
                "customer_id",
                "name1",
                "name2",
                "email",
                "birthday",
                "registration_data",
                "optin_flag",
                "gender",
                "area",
                "city",
                "segmentation",
                "option_string1",
                "option_string2",
                "option_string3",
                "option_string4",
                "option_string5",
                "option_num1",
                "option_num2",
                "option_num3",
                "option_num4",
                "option_num5",
                "option_date1",
                "option_date2",
                "option_date3",
                "option_datetime1",
                "option_datetime2",
                "subscription_flag",
                "repoussoir"
                );
            foreach (var customer in _customers)
            {
                // Customers without an email are skipped.
                if (string.IsNullOrWhiteSpace(customer.Email)) continue;
                var address = customer.GetBillingAddress();
                csv.WriteRecords(
                    customer.Id,
                    customer.FirstName,
                    customer.LastName,
                    customer.Email,
                    ProbanceUtil.FormatDate(customer.BirthDay),
                    ProbanceUtil.FormatDate(customer.DateCreated),
                    (customer.Newsletter ? "1" : "0"),
                    "",// civilite    != M F .
                    address.CountryCode,
                    address.Locality,
                    null,
                    null,//option_string1
                    address.PostalCode,
                    null,
                    customer.Phone,
                    "",
                    0,//option_num1
                    0,//option_num2
                    0,//option_num3
                    0,//option_num4
                    0,//option_num5,
                    null,// option_date1,
                    null,// option_date2,
                    null,// option_date3,
                    null,// option_datetime1,
                    null,// option_datetime2,
                    null,//subscription_flag
                    null// repoussoir
                );
            }
            csv.Flush();
        }
    }
}
