using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Oblelor.Api;
using WebSite.Admin;
using WebSite.Reports;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

public class SalesByDaySpreadSheetGenerator
{
	public void GenerateFile(Stream stream)
	{
		IEnumerable<SalesByStores> salesByStores = new AdminApiSalesByDay().Process(new Nothing());
		XLWorkbook workbook = new XLWorkbook();
		foreach (SalesByStores storeSales in salesByStores)
		{
			IXLWorksheet worksheet = workbook.AddWorksheet(SheetName(workbook, storeSales.StoreName));
			worksheet.Columns("A,B,C").Width = 17.0;
			worksheet.Columns("C").Style.NumberFormat.NumberFormatId = 2;
			worksheet.Row(1).Style.Font.Bold = true;
			int row = 1;
			worksheet.Write(row++, "Date", "Nombre de factures", "Vente total");
			// Reverses the list in place so the newest day comes first.
			storeSales.Sales.Reverse();
			foreach (Sales sale in storeSales.Sales)
			{
				worksheet.Write(row++, sale.Date, sale.NbSales, sale.TotalSales);
			}
		}
		workbook.SaveAs(stream);
	}

	/// <summary>
	/// Applies Excel's sheet-name rules: none of : \ / ? * [ ], at most 31 characters, no leading
	/// or trailing apostrophe, not blank, and unique. Example: a second "Main" becomes "Main (2)".
	/// </summary>
	internal static string SheetName(XLWorkbook workbook, string storeName)
	{
		string name = storeName ?? "";
		foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
		{
			name = name.Replace(c, '_');
		}
		if (name.Length > 31)
		{
			name = name.Substring(0, 31);
		}
		name = name.Trim('\'');
		if (name.Length == 0)
		{
			name = "Sheet";
		}
		string candidate = name;
		int n = 2;
		while (workbook.Worksheets.Contains(candidate))
		{
			string suffix = " (" + n++ + ")";
			// Truncates so the name plus suffix stays within 31 characters.
			candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
		}
		return candidate;
	}
}
