/*
 * Writes delimited text rows to a file or stream through one StreamWriter that is kept for the
 * writer's lifetime. Each WriteRecords call emits one row: fields are joined with Separator,
 * non-empty strings pass through Escape, and the row ends with LineSeparator. Output may stay
 * buffered until Flush or Dispose.
 */
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WebSite
{
    public class CsvWriter : IDisposable
    {
        private readonly StreamWriter _sw;

        public char   Separator     = ',';
        public string LineSeparator = Environment.NewLine;

        public CsvWriter(string filename, Encoding encoding=null)
        {
            // Passing false overwrites an existing file instead of appending, and the encoding
            // defaults to UTF-8.
            _sw = new StreamWriter(filename, false, encoding ?? Encoding.UTF8);
        }

        public CsvWriter(Stream stream, Encoding encoding=null)
        {
            _sw = new StreamWriter(stream, encoding ?? Encoding.UTF8);
        }

        public void WriteRecords(params object[] elements)
        {
            WriteRecords((IEnumerable<object>)elements);
        }

        public void WriteRecords(IEnumerable<object> elements)
        {
            // Separator is written before every field except the first, so (a, b, c) gives a,b,c
            // with no trailing separator.
            bool isFirst = true;

            foreach (object element in elements)
            {
                if (!isFirst)
                    _sw.Write(Separator);

                // A null element writes nothing, leaving an empty field, so (1, null, 2) gives
                // 1,,2.
                if (element != null)
                {
                    string str = element as string;
                    if (str != null && str.Length > 0)
                    {
                        _sw.Write(Escape(str, Separator));
                    }
                    else
                    {
                        // Empty strings and non-string values are written via ToString without
                        // passing through Escape.
                        _sw.Write(element.ToString());
                    }
                }

                isFirst = false;
            }
            // The line separator is written even when elements is empty, which produces a blank
            // line.
            _sw.Write(LineSeparator);
        }

        /// <summary>
        /// A field containing a quote, the separator or a line break is quoted with inner quotes
        /// doubled. Example: a"b becomes "a""b". Null stays null.
        /// </summary>
        public static string Escape(string str, char separator = ',')
        {
            if (str != null && (str.Contains("\"") || Util.Contains(str, separator) || str.Contains("\n") || str.Contains("\r")))
                return "\"" + str.Replace("\"", "\"\"") + "\"";
            return str;
        }

        public void Flush()
        {
            _sw.Flush();
        }

        public void Dispose()
        {
            _sw.Close();
            _sw.Dispose();
        }
    }
}
