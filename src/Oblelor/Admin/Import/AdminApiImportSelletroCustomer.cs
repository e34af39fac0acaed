/*
 * Exposes an upload route that reads the posted file as UTF-8 text and hands it, with the posted
 * customer import options, to ImportSelletroCustom, returning that importer's statistics.
 */
using System.IO;
using System.Text;
using Oblelor.Api;

namespace Oblelor.Admin.Import;

/// <summary>
/// Upload endpoint for the register's customer export, parsed by ImportSelletroCustom.
/// </summary>
public class AdminApiImportSelletroCustomer : ApiBaseFileUpload<ImportOptionsCustomer, ImportStats>
{
    public AdminApiImportSelletroCustomer() : base("/admin/api/import/selletro/customer")
    {
    }

    public override ImportStats Process(ImportOptionsCustomer importOptionsCustomer, Stream? file, string filename,
        int length)
    {
        // Falls back to default options when the request carried none.
        var import = new ImportSelletroCustom(Db, importOptionsCustomer ?? new ImportOptionsCustomer());

        return import.ImportStream(new StreamReader(file, Encoding.UTF8));
    }
}
