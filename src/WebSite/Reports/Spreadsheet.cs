using System;
using ClosedXML.Excel;
using Pos.Shared;

namespace WebSite.Reports
{
    /// <summary>
    /// A single-sheet workbook that is filled one row at a time and saved under the report path.
    /// </summary>
    public class Spreadsheet : ReportBase, IDisposable
    {
        private readonly XLWorkbook _xlWorkbook;
        private readonly IXLWorksheet _worksheet;
        private int _rowIndex = 1;

        public override string FileExtention => "xlsx";

        public Spreadsheet(string folder, string name) : base(folder, name)
        {
            _xlWorkbook = new XLWorkbook();
            _worksheet = _xlWorkbook.Worksheets.Add(Oblelor.Admin.Api.Reports.SalesByDay.SalesByDaySpreadSheetGenerator.SheetName(_xlWorkbook, name));
        }

        public void WriteLine(params object[] items)
        {
            Write(_worksheet, _rowIndex, items);
            _rowIndex++;
        }

        /// <summary>
        /// Writes items into row index starting at column 1; null items leave their cell untouched
        /// but still take a column.
        /// </summary>
        public static void Write(IXLWorksheet worksheet, int index, params object[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item != null)
                {
                    var cell = worksheet.Cell(index, i + 1);

                    // Strings that StrToInt reads as non-zero, such as codes or barcodes, are kept
                    // as text so leading zeros and long digits are not turned into numbers.
                    if (item is string strValue && strValue.StrToInt() != 0)
                    {
                        cell.SetDataType(XLDataType.Text);
                    }

                    cell.SetValue(item);
                }
            }
        }

        public void Save()
        {
            Util.CreateFolderIfNeeded(LocalFolder);
            // LocalFolder maps the full file path, file name included, so this saves the workbook
            // file itself.
            _xlWorkbook.SaveAs(LocalFolder);
        }

        public void Dispose()
        {
            _xlWorkbook?.Dispose();
        }
    }

}
