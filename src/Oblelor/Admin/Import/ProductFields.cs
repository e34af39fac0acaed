using System.Collections.Generic;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// Represents known fields for importing a product
    /// </summary>
    public class ProductFields: IImportDataField
    {
        /// <summary>
        /// Holds the raw text that failed to parse, such as an unreadable price, so it shows in
        /// error reports.
        /// </summary>
        public string Invalid { get; set; }
        public string Code { get; set; }
        public string BarCode { get; set; }
        public string TitleFr { get; set; }

        public string Category { get; set; }
        public decimal? Price { get; set; }

        /// <summary>
        /// Builds the sample and error text shown in import statistics; only non-null fields are
        /// listed. TitleFr is never included.
        /// </summary>
        public override string ToString()
        {
            var fields = new List<string>();

            if (Invalid != null)
            {
                fields.Add($"Invalid: '{Invalid}'");
            }
            if (Code != null)
            {
                fields.Add($"Code: '{Code}'");
            }

            if (BarCode != null)
            {
                fields.Add($"Code à barres: '{BarCode}'");
            }

            if (Category != null)
            {
                fields.Add($"Catégorie: '{Category}'");
            }

            if (Price != null)
            {
                fields.Add($"Prix: '{Price:C}'");
            }

            return string.Join(", ", fields);
        }

        /// <summary>
        /// A French title is the only field required for a product to count as usable.
        /// </summary>
        public bool HasMinimalField()
        {
            return !string.IsNullOrWhiteSpace(TitleFr);
        }
    }
}
