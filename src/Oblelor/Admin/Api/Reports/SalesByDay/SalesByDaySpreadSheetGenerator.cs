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
			IXLWorksheet iXLWorksheet = xLWorkbook.AddWorksheet(item.StoreName);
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
}
