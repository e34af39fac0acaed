using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Oblelor;
using Oblelor.Database;
using Pos.Shared;
using WebSite;

namespace Oblelor.Modules.MenotteReporting {
    public class EmployeeReport
    {
        readonly Oblelor.Database.DatabaseEmployee _dbEmployee;
        public const string DefaultFileName = "salesrep.csv";

        public EmployeeReport(Oblelor.Database.DatabaseEmployee dbEmployee) {
            _dbEmployee = dbEmployee;
        }

        public List<EmployeeData> GetDatas() {
            return _dbEmployee.FindActive().Select(e => new EmployeeData(e)).ToList();
        }

        /// <summary>
        /// Forces French before writing, then writes a header row and one row per active employee:
        /// id and username.
        /// </summary>
        public void GenerateFile(Stream stream) {
            Culture.Lang = "fr";
            var csv = new CsvWriter(stream, ExportCommon.Encoding);
            csv.Separator = ExportCommon.Separator;
            csv.WriteRecords(new string[] { "SrNumber", "SrName", });
            foreach (var data in GetDatas()) {
                csv.WriteRecords(new object[] {data.Number, data.Name,});
            }

            csv.Flush();
        }

        public class EmployeeData
        {
            public int Number { get; set; }
            public string Name { get; set; }

            public EmployeeData(Employee e) {
                Number = e.Id;
                Name = e.Username;
            }
        }
    }
}
