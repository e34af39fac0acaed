using System;
using System.Collections.Generic;
using Pos.Shared;
using WebSite.Admin;

namespace Oblelor.Admin.Api.Reports.Adjustment;

public class ApiAdjustmentReportRequest
{
    public DateTime From;

    public DateTime To;

    public HashSet<int> IdCategories;

    public HashSet<int> IdBrands;

    public HashSet<int> IdSuppliers;

    public HashSet<int> IdStores;

    public GroupedBy Group1;

    public GroupedBy Group2;

    /// <summary>
    /// Null means no second grouping level.
    /// </summary>
    public GroupedByInfo GroupBy2 { get; set; }

    public GroupedByInfo GroupBy1 { get; set; } = new GroupedByInfo(GroupedBy.Adjustment);

    /// <summary>
    /// Label for lines whose grouping value is null.
    /// </summary>
    public string UndefinedIdentifier = "?";

    /// <summary>
    /// Defaults to a range from today to tomorrow.
    /// </summary>
    public ApiAdjustmentReportRequest()
    {
        From = DateTime.Today;
        To = DateTime.Today.AddDays(1.0);
    }

    /// <summary>
    /// These write-only setters parse a comma-separated id list. Null leaves the current set
    /// unchanged.
    /// </summary>
    public string Cat
    {
        set
        {
            if (value != null)
            {
                IdCategories = Pos.Shared.Util.ParseHash(value, ",");
            }
        }
    }

    public string Brands
    {
        set
        {
            if (value != null)
            {
                IdBrands = Pos.Shared.Util.ParseHash(value, ",");
            }
        }
    }

    public string Suppliers
    {
        set
        {
            if (value != null)
            {
                IdSuppliers = Pos.Shared.Util.ParseHash(value, ",");
            }
        }
    }

    public string Stores
    {
        set
        {
            if (value != null)
            {
                IdStores = Pos.Shared.Util.ParseHash(value, ",");
            }
        }
    }
}
