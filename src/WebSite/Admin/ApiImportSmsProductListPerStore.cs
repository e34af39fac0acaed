using System.IO;
using System.Text;
using Oblelor.Admin.Import;
using Oblelor.Admin.Import.SMS;
using Oblelor.Api;

namespace WebSite.Admin
{
    public class ApiImportSmsProductListPerStore : ApiBaseFileUpload<ImportOptionsProduct, ImportStats>
    {
        public ApiImportSmsProductListPerStore() : base("/admin/api/import/sms/product-list-per-store")
        {
        }

        public override ImportStats Process(ImportOptionsProduct options, Stream file, string filename, int length)
        {
            var import = new ImportSmsProductList(Db);
            // The upload is read as UTF-8; when no options are sent, the default import options
            // are used.
            return import.Import(new StreamReader(file, Encoding.UTF8), options ?? new ImportOptionsProduct()); 
            
        }
    }
}
