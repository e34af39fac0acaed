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
		IEnumerable<SalesByStores> enumerable = new AdminApiSalesByDay().Process(new Nothing());
		XLWorkbook xLWorkbook = new XLWorkbook();
		foreach (SalesByStores item in enumerable)
		{
			IXLWorksheet iXLWorksheet = xLWorkbook.AddWorksheet(SheetName(xLWorkbook, item.StoreName));
			iXLWorksheet.Columns("A,B,C").Width = 17.0;
			iXLWorksheet.Columns("C").Style.NumberFormat.NumberFormatId = 2;
			iXLWorksheet.Row(1).Style.Font.Bold = true;
			int row = 1;
			iXLWorksheet.Write(row++, "Date", "Nombre de factures", "Vente total");
			item.Sales.Reverse();
			foreach (Sales sale in item.Sales)
			{
				iXLWorksheet.Write(row++, sale.Date, sale.NbSales, sale.TotalSales);
			}
		}
		xLWorkbook.SaveAs(stream);
	}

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
			candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
		}
		return candidate;
	}
}
