/*
 * Handles an upload route whose file is parsed two lines per customer record. The first line
 * supplies phone and name, and the second supplies a balance. Each record is parsed into the
 * shared Fields object and passed to CustomerGenericImporter.UpdateOrCreate. The importer's
 * accumulated statistics are returned once the stream ends.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Import;

public class AdminApiImportSelletroCustomerCredit : ApiBaseFileUpload<ImportOptionsCustomer, ImportStats>
{
    public AdminApiImportSelletroCustomerCredit() : base("/admin/api/import/selletro/customer-credit")
    {
    }

    public override ImportStats Process(ImportOptionsCustomer importOptionsCustomer, Stream? file, string filename,
        int length)
    {
        var import = new ImportSelletroCustomerCredit(Db, importOptionsCustomer ?? new ImportOptionsCustomer());

        return import.ImportStream(new StreamReader(file, Encoding.UTF8));
    }
}

public class ImportSelletroCustomerCredit
{
    private readonly CustomerGenericImporter _importer;

    public CustomerFields Fields = new();

    private ImportStats _stats = new();

    public ImportSelletroCustomerCredit(IDatabase db, ImportOptionsCustomer options)
    {
        _importer = new CustomerGenericImporter(db) { ImportOptions = options };
    }

    public ImportStats ImportStream(StreamReader reader)
    {
        _stats = new ImportStats();
        while (true)
        {
            var firstLine = reader.ReadLine();
            if (firstLine == null) break;

            // Only lines starting with a date and a number open a record, and every other line is
            // skipped. The line after a record's first line must exist, or the import stops with
            // an exception.
            if (Regex.IsMatch(firstLine, @"^\d{4}-\d{2}-\d{2} \d+"))
            {
                var secondLine = reader.ReadLine();
                if (secondLine == null)
                    throw new OblelorUnexpectedDataException("Expecting lines in pairs");

                ParseCustomer(firstLine, secondLine);
                _importer.UpdateOrCreate(Fields);
            }
        }

        // Statistics come from the importer, so they count every UpdateOrCreate call made above.
        _stats = _importer.GetStats();
        return _stats;
    }

    private void ParseCustomer(string firstLine, string secondLine)
    {
        // A fresh object per record keeps values from the previous customer out of this one.
        Fields = new CustomerFields();

        ParseFirstLine(firstLine);
        ParseSecondLine(secondLine);
    }

    public void ParseFirstLine(string line)
    {
        var split = line.Split(' ');

        var start = 1;

        // We may or may not have the client ID
        if (split.Length > 4 && split[start].Length < 10) start++;

        // Token 0 is the date. In "<date> 42 5551234 Ann Lee", there are five tokens and "42" has
        // fewer than ten characters, so it counts as an id: phone becomes "5551234" and name
        // becomes "Ann Lee".
        Fields.Phone = split[start].Trim();
        start++;
        Fields.Name = string.Join(" ", split, start, split.Length - start);
    }

    public void ParseSecondLine(string line)
    {
        //                                                       T1:     T2: FE:    Limite: 0,00 Solde: 462,34
        var key = "Solde: ";
        var start = line.IndexOf(key);
        if (start == -1) throw new OblelorUnexpectedDataException("Credit not found");

        // Everything after the key is taken as the balance. An empty remainder leaves Credit
        // unset, and otherwise the parsed balance is stored negated.
        var strBalance = line.Substring(start + key.Length).Trim();
        if (strBalance.Length > 0)
            Fields.Credit = -Util.StrToDecimal(strBalance);
    }
}
