/*
 * Imports customers from a text stream in which each record is a line starting with a date-like
 * token and a number, followed by a line holding an email after "Courriel :". Lines that do not
 * start that way are skipped. Each pair is parsed into a fresh CustomerFields and passed to the
 * generic importer, whose stats are returned when the stream ends.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// A special import for a client that is a textfile with 2 lines per customer
    /// </summary>
    public class ImportSelletroCustom
    {
        private readonly CustomerGenericImporter _importer;
        private CustomerFields _fields = new CustomerFields();

        public ImportSelletroCustom(IDatabase db, ImportOptionsCustomer options)
        {
            _importer = new CustomerGenericImporter(db) { ImportOptions = options };
        }

        public ImportStats ImportStream(StreamReader reader)
        {
            while (true)
            {
                var line1 = reader.ReadLine();
                if (line1 == null)
                {
                    break;
                }

                if (Regex.IsMatch(line1, @"^\d{4}-\d{2}-\d{2} \d+"))
                {
                    // Line with date
                    var line2 = reader.ReadLine();
                    if (line2 == null)
                    {
                        // A record line at the end of the stream with no second line stops the
                        // import with an error.
                        throw new OblelorUnexpectedDataException($"Expecting lines in pairs");
                    }

                    ParseCustomer(line1, line2);
                }
            }

            return _importer.GetStats();
        }

        private void ParseCustomer(string firstLine, string secondLine)
        {
            // A new instance per customer keeps values from the previous record from carrying
            // over.
            _fields = new CustomerFields();
            ParseFirstLine(firstLine);
            ParseSecondLine(secondLine);
            _importer.UpdateOrCreate(_fields);
        }

        private void ParseFirstLine(string line)
        {
            var tokens = line.Split(' ');
            _fields.Notes = tokens[0].Trim();
            var index = 1;
            // For tokens "A B C D", a B shorter than 10 characters is skipped, so Phone becomes C
            // and Name becomes "D". Otherwise Phone is B.
            if (tokens[index].Length < 10)
            {
                // Regular balance type
                index++;
            }
            _fields.Phone = tokens[index].Trim();            index++;
            _fields.Name = string.Join(" ", tokens, index, tokens.Length - index);
        }
        private void ParseSecondLine(string line)
        {
            var idxEmail = line.IndexOf("Courriel :");
            if (idxEmail == -1)
            {
                throw new OblelorUnexpectedDataException("Email not found");
            }

            var email = line.Substring(idxEmail + "Courriel :".Length).Trim();
            // An empty email leaves Email unset rather than blank.
            if (email.Length > 0)
            {
                _fields.Email = email;
            }
        }
    }
}
