using System.IO;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

public class AdminApiDownloadSalesByDayFile : AdminApiDownloadBase
{
	public AdminApiDownloadSalesByDayFile() : base(Pos.Shared.Permission.Report, "admin/api/download-report-sales-by-day", "rapport-vente-par-jour.xlsx")
	{
	}

	/// <summary>
	/// Built from the sales-by-day data, one sheet per store.
	/// </summary>
	protected override void Process(Stream outputStream)
	{
		new SalesByDaySpreadSheetGenerator().GenerateFile(outputStream);
	}
}
