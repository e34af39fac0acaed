using CsvHelper;
using CsvHelper.Configuration;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// Only holds the database.
    /// </summary>
    public class ImportSMS
    {
        private IDatabase _db;

        public ImportSMS(IDatabase db)
        {
            _db = db;
        }
    }
    
}
