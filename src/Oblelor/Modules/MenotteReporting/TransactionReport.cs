using Oblelor.Database;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.IO;

namespace Oblelor.Modules.MenotteReporting
{
    /// <summary>
    /// Order / Transaction Report. Report P.8
    /// </summary>
    public class TransactionReport
    {
        private readonly DatabaseEmployee _dbEmployee;
        public const string DefaultFileName = "transaction.csv";

        public const string HeaderCustomerId = "Code client";
        public const string HeaderInvoiceNumber = "Numéro facture";
        public const string HeaderTransactionDate = "Date facture";
        public const string HeaderTransactionTime = "Heure facture";
        public const string HeaderEmployeeId = "Code représentant";
        public const string HeaderProductGroup = "Numéro groupe de produit";
        public const string HeaderProductId = "Numéro produit";
        public const string HeaderQty = "Quantité";
        public const string HeaderDiscountPercentage = "Pourcentage d'escompte";
        public const string HeaderPriceSold = "Prix vendant total net";
        public const string HeaderCost = "Prix coutant unitaire";
        public const string HeaderPrice = "Prix vendant unitaire brut";
        public const string HeaderUnitPriceSold = "Prix vendant unitaire net";

        public TransactionReport(DatabaseEmployee dbEmployee)
        {
            _dbEmployee = dbEmployee;
        }

        public Data TransactionLineToData(Transaction transaction, TransactionLine line)
        {
            Data data = new Data();
            data.IdCustomer = transaction.IdCustomer;
            data.IdTransaction = transaction.Id;
            data.Date = FormatDate(transaction.DateCreated);
            data.Time = FormatTime(transaction.DateCreated);
            // Uses the employee record id when the user name is found, otherwise keeps the raw
            // user name.
            data.Employee = _dbEmployee.GetByUserName(transaction.Employee)?.Id.ToString() ?? transaction.Employee;
            var product = line.Product;
            data.ProductGroup = product?.GroupByKey;
            data.ProductId = line.IdProduct;
            data.Qty = Util.DecimalToString(line.Qty, false);
            // Percent of the gross line amount, truncated. Example: discount 3 on 2 × 10.00 gives
            // 15; SafeDivision keeps zero quantity or price from throwing.
            data.DiscountPercentage = (int)Util.SafeDivision(line.Discount * 100, line.UnitPrice * line.Qty);
            data.SaleNet = Util.AmountToStringSmart(line.SubTotal, false);
            data.CostUnit = Util.AmountToStringSmart(product?.CostTotal ?? 0, false);
            data.PriceUnit = Util.AmountToStringSmart(product?.Price ?? 0, false);
            // Net unit price, e.g. subtotal 17.00 over qty 2 gives 8.50.
            data.PriceUnitWithDiscount = Util.AmountToStringSmart(Util.SafeDivision(line.SubTotal, line.Qty), false);
            return data;
        }

        public void GenerateFile(Stream stream, List<Transaction> transactions)
        {
            // Sets the language before writing, so number and text formatting in the file follow
            // French.
            Culture.Lang = "fr";
            var csv = new WebSite.CsvWriter(stream, ExportCommon.Encoding);
            csv.Separator = ';';
            csv.WriteRecords(
                HeaderCustomerId,
                HeaderInvoiceNumber,
                HeaderTransactionDate,
                HeaderTransactionTime,
                HeaderEmployeeId,
                HeaderProductGroup,
                HeaderProductId,
                HeaderQty,
                HeaderDiscountPercentage,
                HeaderPriceSold,
                HeaderCost,
                HeaderPrice,
                HeaderUnitPriceSold);
            foreach (var transaction in transactions)
            {
                // Lines must be loaded before iteration; transactions without lines add no rows.
                transaction.LoadLines();
                foreach (var line in transaction.Lines)
                {
                    var data = TransactionLineToData(transaction, line);
                    csv.WriteRecords(
                        data.IdCustomer,
                        data.IdTransaction,
                        data.Date,
                        data.Time,
                        data.Employee,
                        data.ProductGroup,
                        data.ProductId,
                        data.Qty,
                        data.DiscountPercentage,
                        data.SaleNet,
                        data.CostUnit,
                        data.PriceUnit,
                        data.PriceUnitWithDiscount
                    );
                }
            }
            // Flush so all rows reach the stream before the caller rewinds it.
            csv.Flush();
        }

        /// <summary>
        /// Converted to local time so the date and time match the store clock.
        /// </summary>
        public static string FormatDate(DateTime date) => date.ToLocalTime().ToString("yyyyMMdd");
        public static string FormatTime(DateTime date) => date.ToLocalTime().ToString("HHmm");

        public class Data
        {
            public int IdCustomer;
            public int IdTransaction;
            public string Date;
            public string Time;
            public string Employee;
            public string ProductGroup;
            public int ProductId;
            public string Qty;
            public int DiscountPercentage;
            public string SaleNet;
            public string CostUnit;
            public string PriceUnit;
            public string PriceUnitWithDiscount;
        }
    }
}
