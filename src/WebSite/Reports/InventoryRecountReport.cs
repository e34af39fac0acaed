using ClosedXML.Excel;
using Oblelor;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebSite.Reports
{
    /// <summary>
    /// Builds a recount workbook with a summary sheet plus five product sheets laid out alike, with
    /// data from row 3 and one total row per sheet.
    /// </summary>
    public class InventoryRecountReport
    {
        /// <summary>
        /// Row 1 holds merged group headings and row 2 column headings, so product rows start at 3;
        /// AddSum relies on this for its range start.
        /// </summary>
        private const int FirstRowWithData = 3;

        public static XLWorkbook CreateReport(int idStore, Dictionary<int, decimal> previousInventory, Dictionary<int, decimal> finalInventory)
        {
            // Throws when the store is missing, so no workbook is built for an unknown id.
            var store = GlobalDb.DefaultNotNull.Stores.Get(idStore);
            if (store == null)
                throw new Exception($"Store #{idStore} not found");
            // Sets the shared translation language before products are read, so their text follows
            // the store's language.
            Translation.Lang = store.Lang;

            var xlWorkbook = new XLWorkbook();
            var sheetSommaire = xlWorkbook.AddWorksheet("Sommaire");
            var sheetAll = xlWorkbook.AddWorksheet("Produits");
            var sheetNotManual = xlWorkbook.AddWorksheet("Non numérisé");
            var sheetMissing = xlWorkbook.AddWorksheet("Quantités manquantes");
            var sheetSurplus = xlWorkbook.AddWorksheet("Quantités surplus");
            var sheetWithoutInventory = xlWorkbook.AddWorksheet("Sans inventaire");

            const int firstRowWithData = FirstRowWithData;

            int indexAll = firstRowWithData;
            int indexNotManual = firstRowWithData;
            int indexMissing = firstRowWithData;
            int indexSurplus = firstRowWithData;
            int indexWithoutInventory = firstRowWithData;

            // Only inventory products, sorted by brand and then title, so every sheet lists rows
            // in the same order.
            foreach (var p in Product.FindAll(false).Where(p => p.Type == ProductType.InventoryProduct)
                                                    .OrderBy(p => p.CategoryBrandStr).ThenBy(p => p.Title))
            {
                // A product missing from a dictionary counts as quantity 0 there.
                previousInventory.TryGetValue(p.Id, out decimal before);
                finalInventory.TryGetValue(p.Id, out decimal after);

                // Inactive products that had no stock before or after are left out of every sheet.
                if (!p.Active && before == 0 && after == 0)
                    continue;

                // Every kept product goes on the full sheet; the branch below puts it on at most
                // one other sheet.
                indexAll = AddToSheet(sheetAll, indexAll, p, before, after);

                // Order matters: both zero is checked first, so "after == 0" only catches products
                // that had stock before but none counted. Equal non-zero quantities land on no
                // extra sheet.
                if (after == 0 && before == 0)
                    indexWithoutInventory = AddToSheet(sheetWithoutInventory, indexWithoutInventory, p, before, after);
                else if (after == 0)
                    indexNotManual = AddToSheet(sheetNotManual, indexNotManual, p, before, after);
                else if (before > after)
                    indexMissing = AddToSheet(sheetMissing, indexMissing, p, before, after);
                else if (after > before)
                    indexSurplus = AddToSheet(sheetSurplus, indexSurplus, p, before, after);

            }

            // Adds headings, widths, formats and totals to each product sheet after its rows are
            // written, since the total row position depends on the final index.
            foreach (var sheet in new[] { sheetAll, sheetNotManual, sheetMissing, sheetSurplus, sheetWithoutInventory })
            {
                const string textQty = "Qté en inventaire";
                SetTextCenter(sheet, "I1:K1", textQty);

                const string textBefore = "Valeur avant inventaire";
                SetTextCenter(sheet, "M1:N1", textBefore);

                const string textAfter = "Valeur après inventaire";
                SetTextCenter(sheet, "P1:Q1", textAfter);

                const string textDiffValue = "Diff. valeur";
                SetTextCenter(sheet, "S1:T1", textDiffValue);

                // Freezes both heading rows so they stay visible while scrolling.
                sheet.SheetView.FreezeRows(2);

                sheet.Columns("A,C").Width = 15;
                sheet.Columns("B").Width = 20;
                sheet.Columns("D").Width = 12;
                sheet.Columns("E").Width = 40;
                // Narrow columns H, L, O and R act as spacers between groups; the headings below
                // leave them null.
                sheet.Columns("H,L,O,R").Width = 2;
                sheet.Columns("M,N,P,Q").Width = 12;

                // Format 43 is a built-in accounting number format, used for cost, price and value
                // columns.
                sheet.Columns("F,G,M,N,P,Q,S,T").Style.NumberFormat.NumberFormatId = 43;

                Spreadsheet.Write(sheet, 2,
                    "marque", "catégorie", "Code de produit", "code à barre", "Titre", "coût", "prix", null, "avant", "après",
                    "Écart", null, "au coutant", "au vendant", null, "au coutant", "au vendant", null, "coutant", "vendant");


                // Each index points to the next free row, so adding 1 leaves one blank row before
                // the total. With 10 products on a sheet the index is 13 and totals go on row 14.
                int rowCountTitle = firstRowWithData;
                if (sheet == sheetAll)
                    rowCountTitle = indexAll;
                else if (sheet == sheetNotManual)
                    rowCountTitle = indexNotManual;
                else if (sheet == sheetMissing)
                    rowCountTitle = indexMissing;
                else if (sheet == sheetSurplus)
                    rowCountTitle = indexSurplus;
                else if (sheet == sheetWithoutInventory)
                    rowCountTitle = indexWithoutInventory;

                rowCountTitle += 1;

                SetTextCenter(sheet, $"F{rowCountTitle}:G{rowCountTitle}", "Total");

                AddSum(sheet, rowCountTitle, "I");
                AddSum(sheet, rowCountTitle, "J");
                AddSum(sheet, rowCountTitle, "K");

                AddSum(sheet, rowCountTitle, "M");
                AddSum(sheet, rowCountTitle, "N");
                AddSum(sheet, rowCountTitle, "P");
                AddSum(sheet, rowCountTitle, "Q");

                AddSum(sheet, rowCountTitle, "S");
                AddSum(sheet, rowCountTitle, "T");
            }

            sheetSommaire.Column(1).Width = 50;
            sheetSommaire.Column(2).Width = 30;
            sheetSommaire.Column(3).Width = 30;
            sheetSommaire.Style.Font.SetFontSize(16);
            sheetSommaire.Cell(1, 1).Value = "Fermeture d'inventaire";
            if (DatabaseInterface.IsMultipleStore)
                sheetSommaire.Cell(1, 2).Value = store.Name;
            sheetSommaire.Cell(1, 3).Value = UtilWeb.DateToString(DateTime.Now);

            sheetSommaire.Cell(3, 1).Value = "Valeur de l'inventaire avant";
            // Copies the full sheet's before-value total at its index + 1 total row; this must
            // match the rowCountTitle arithmetic above.
            sheetSommaire.Cell(3, 2).Value = sheetAll.Cell(indexAll + 1, "M").Value;

            sheetSommaire.Cell(4, 1).Value = "Valeur de l'inventaire après";
            sheetSommaire.Cell(4, 2).Value = sheetAll.Cell(indexAll + 1, "P").Value;

            sheetSommaire.Column(2).Style.NumberFormat.NumberFormatId = 43;

            // AddSum only styles the cell here; its SUM formula is then replaced by the after
            // minus before difference.
            var diffValue = AddSum(sheetSommaire, 5, "B");
            diffValue.FormulaA1 = "B4-B3";

            var runByCell1 = sheetSommaire.Cell(8, 1);
            runByCell1.Value = "Voir les autres onglets pour détails.";
            runByCell1.Style.Font.FontSize = 10;

            var runByCell2 = sheetSommaire.Cell(9, 1);
            runByCell2.Value = "Rapport généré par Oblelor";
            runByCell2.Style.Font.FontSize = 10;


            return xlWorkbook;
        }

        /// <summary>
        /// Writes a bold SUM of one column from FirstRowWithData down to the row just above. With
        /// rowCount 14 the formula is SUM(M3:M13).
        /// </summary>
        private static IXLCell AddSum(IXLWorksheet sheet, int rowCount, string column)
        {
            var result = sheet.Cell(rowCount, column);
            result.FormulaA1 = $"SUM({column}{FirstRowWithData}:{column}{rowCount - 1})";
            result.Style.Font.Bold = true;
            result.Style.Border.TopBorder = XLBorderStyleValues.Medium;
            result.Style.Border.TopBorderColor = XLColor.Orange;
            return result;
        }

        private static int AddToSheet(IXLWorksheet sheet, int index, Product p, decimal before, decimal after)
        {
            Spreadsheet.Write(sheet, index, p.CategoryBrandStr, p.CategoryStr, p.Code, p.BarCodeOrId, p.Title, p.CostTotal, p.Price, null, before, after);

            // K is after minus before, so a missing quantity is negative and a surplus is
            // positive.
            sheet.Cell(index, "k").FormulaA1 = $"J{index}-I{index}";
            sheet.Cell(index, "M").FormulaA1 = $"I{index}*F{index}";
            sheet.Cell(index, "N").FormulaA1 = $"I{index}*G{index}";
            sheet.Cell(index, "P").FormulaA1 = $"J{index}*F{index}";
            sheet.Cell(index, "Q").FormulaA1 = $"J{index}*G{index}";
            sheet.Cell(index, "S").FormulaA1 = $"K{index}*F{index}";
            sheet.Cell(index, "T").FormulaA1 = $"K{index}*G{index}";

            return index + 1;
        }

        /// <summary>
        /// Writes text into the first cell of a range, then merges the range and centres it in
        /// bold.
        /// </summary>
        private static void SetTextCenter(IXLWorksheet sheet, string cellsRange, string text)
        {
            var range = sheet.Range(cellsRange);
            range.FirstCell().Value = text;

            var style = range.Merge().Style;
            style.Font.Bold = true;
            style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }
    }
}
