/*
 * Gives import fields a minimal-field check; MatchingOption's zero default is NotDefined,
 * otherwise items match by code, barcode or reference.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
    public interface IImportDataField
    {
        bool HasMinimalField();
    }

    public enum MatchingOption
    {
        NotDefined,
        ByCode,
        ByBarcode,
        ByReference
    }
}
