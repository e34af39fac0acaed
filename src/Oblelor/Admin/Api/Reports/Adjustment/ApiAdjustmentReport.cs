using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.Adjustment;

public class ApiAdjustmentReport : AdminApiBaseJson<ApiAdjustmentReportRequest, ApiAdjustmentReportResult>
{
	public ApiAdjustmentReport() : base(Permission.Report, "/admin/api/report/adjustment")
	{
	}

	public override ApiAdjustmentReportResult Process(ApiAdjustmentReportRequest request)
	{
		ApiAdjustmentReportResult apiAdjustmentReportResult = new ApiAdjustmentReportResult();
		// One day is added to To to push the upper bound past the To day itself.
		List<Transaction> transactions = Transaction.FindByDate(request.From, request.To.AddDays(1.0), TransactionType.Adjustement, request.IdStores);
		Dictionary<string, ApiAdjustmentReportResultItem> itemsByKey = new Dictionary<string, ApiAdjustmentReportResultItem>();
		foreach (Transaction transaction in transactions)
		{
			transaction.LoadLines();
			foreach (TransactionLine line in transaction.Lines)
			{
				Product product = line.Product;
				// A null identifier falls back to UndefinedIdentifier, so unclassified lines group
				// under "?" by default.
				string group = GetIdentifier(transaction, line, request.GroupBy1) ?? request.UndefinedIdentifier;
				string subGroup = null;
				if (request.GroupBy2 != null)
				{
					subGroup = GetIdentifier(transaction, line, request.GroupBy2) ?? request.UndefinedIdentifier;
				}
				// A null subGroup concatenates as empty, so single-level grouping keys on the
				// group alone.
				string key = group + subGroup;
				if (!itemsByKey.TryGetValue(key, out var value))
				{
					value = new ApiAdjustmentReportResultItem(key, group, subGroup);
					itemsByKey[key] = value;
				}
				value.Nb++;
				value.Qty += line.Qty;
				// Valued from the product's CostTotal and Price, not from the line. A line without
				// a product adds its quantity but zero cost and price.
				value.Cost += (line.Qty * product?.CostTotal).GetValueOrDefault();
				value.Price += (line.Qty * product?.Price).GetValueOrDefault();
			}
		}
		apiAdjustmentReportResult.Items = itemsByKey.Values.ToList();
		return apiAdjustmentReportResult;
	}

	/// <summary>
	/// Adjustment grouping needs only the transaction. Every other kind needs the line's product
	/// and returns null without one.
	/// </summary>
	private string GetIdentifier(Transaction transaction, TransactionLine line, GroupedByInfo groupedByInfo)
	{
		if (groupedByInfo.Type == GroupedBy.Adjustment)
		{
			return transaction.AdjustmentReason;
		}
		Product product = line.Product;
		if (product == null)
		{
			return null;
		}
		switch (groupedByInfo.Type)
		{
			default:
				return product.Title;
			case GroupedBy.Brand:
				return product?.CategoryBrandStr;
			case GroupedBy.Cat1:
				{
					Category category2 = Db.Categories.Get(product.IdCategoryRoot);
					return category2?.Title;
				}
			case GroupedBy.Cat2:
				{
					Category category = Db.Categories.Get(product.IdCategoryDefault);
					return category?.GetTitleFull();
				}
			case GroupedBy.Matrix:
				return product.GetTitleNoExtra();
			case GroupedBy.Attrib:
				return product.GetAttributValuesCompleteStr(groupedByInfo.IdAttrib);
			case GroupedBy.Product:
				return product.Title;
			case GroupedBy.Supplier:
				{
					// Only the first effective distributor is used.
					Category category2 = Db.Categories.Get(product.DistributorsEffective.FirstOrDefault());
					return category2?.Title;
				}
		}
	}
}
