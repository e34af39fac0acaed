using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using Pos.Shared;
using Util = Pos.Shared.Util;

namespace Oblelor.Admin.Import.SMS
{
    public class ImportSmsProductList
    {
        public IDatabase Db;

        public ISettings Settings => Db.Settings;

        public ImportSmsProductList(IDatabase db)
        {
            Db = db;
        }

        /// <summary>
        /// Rows are ignored until the marker row. After that, "Sous-Dept :" rows set the category
        /// for the following products, and any other non-blank row is a product with barcode, title
        /// and price.
        /// </summary>
        public ImportStats Import(StreamReader streamReader, ImportOptionsProduct options)
        {
            var importer = new ProductGenericImporter(Db, options);

            var begun = false;

            // The current culture decides both the decimal parsing of prices and the delimiter
            // detection.
            var csvConfig = new CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture);
            csvConfig.DetectDelimiter = true;
            using (var csv = new CsvReader(streamReader, csvConfig))
            {
                string currentSection = null;

                var ignoredNames = new HashSet<string>()
                {
                    "UPC", "Date effective : ", "AXEP 63939"
                };

                while (csv.Read())
                {
                    var first = csv[0];

                    if (first == "Liste des produits en prix magasin")
                    {
                        begun = true;
                    }
                    else if (string.IsNullOrWhiteSpace(first))
                    {
                        // NOOP
                    }
                    else if (ignoredNames.Contains(first))
                    {
                        // NOOP
                    }
                    else
                    {
                        // Header rows before the marker are dropped.
                        if (begun == false)
                        {
                            continue;
                        }

                        if (first.StartsWith("Sous-Dept :"))
                        {
                            var name = csv[2];
                            // A blank department name keeps the previous section.
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                currentSection = Util.LowerCaseName(name);
                            }
                        }
                        else
                        {
                            var productFields = new ProductFields();
                            try
                            {
                                productFields.BarCode = csv.GetField(0);
                                productFields.TitleFr = csv.GetField(2);
                                try
                                {
                                    // An unparsable price records an error with the raw text and
                                    // moves to the next row without importing.
                                    productFields.Price = csv.GetField<decimal>(IndexPrice);    
                                }
                                catch (Exception)
                                {
                                    productFields.Invalid = csv.GetField(IndexPrice);
                                    importer.Stats.AddError(ObjectType.Product, ProductGenericImporter.ErrorInvalidPrice, productFields);
                                    continue;
                                }

                                productFields.Category = currentSection;
                                importer.Import(productFields);
                            }
                            catch (Exception exception)
                            {
                                // Any other failure for a row is recorded as an error and the
                                // import continues with the next row.
                                importer.Stats.AddError(ObjectType.Product, exception.Message, productFields);
                            }
                        }
                    }
                }

                return importer.GetStats();
            }

        }
        /// <summary>
        /// Zero-based column of the price in product rows.
        /// </summary>
        private const int IndexPrice = 14;
    }
}
