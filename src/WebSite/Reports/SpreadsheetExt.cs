using ClosedXML.Excel;

namespace WebSite.Reports
{
  public static class SpreadsheetExt
  {
    /// <summary>
    /// Writes the items in the row index of the worksheet, from column 1 (see Spreadsheet.Write).
    /// </summary>
    public static void Write(this IXLWorksheet worksheet, int index, params object[] items)
    {
      Spreadsheet.Write(worksheet, index, items);
    }
  }
}
