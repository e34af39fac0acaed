using System;
using System.Collections.Generic;
using Oblelor.Api;
using Pos.Shared;

namespace WebSite.Admin
{
    public class AjaxReservation : ApiBaseJson
    {
        public override string HandlerPath => @"/admin/api/reservations/details";

        /// <summary>
        /// Lists reservation lines in a data-table layout; idProduct 0 or missing lists all
        /// reservations, otherwise only lines of that product.
        /// </summary>
        public override object _ProcessRequest(System.Web.HttpContext context)
        {
            var response = new DataTableJsonResponseObject();
            response.aaData = new List<object[]>();
            var idProduct = Util.StrToInt(context.Request.QueryString["idProduct"], 0);
            
            IEnumerable<InternetOrder> reservations;
            if (idProduct == 0)
                reservations = InternetOrder.FindReservations();
            else
                reservations = InternetOrder.FindByIdProduct(idProduct);
            
            foreach (var internetOrder in reservations)
            {
                foreach (var orderLine in internetOrder.Lines)
                {
                    if (idProduct == 0 || orderLine.IdProduct == idProduct)
                    {
                        string productTitle, productCode, warehouse;
                        decimal qtyInventory = 0;
                        // A line whose product was deleted is still shown, with a marker title and
                        // zero inventory.
                        if (orderLine.Product == null)
                        {
                            productTitle = "**** PRODUIT EFFACER ****";
                            productCode = String.Empty;
                        }
                        else
                        {
                            productTitle = orderLine.Product.TitleFull;
                            productCode = orderLine.Product.Code;
                            qtyInventory = orderLine.Product.GetInventoryTotal(0);
                        }
                        // Titles longer than 100 characters are cut to 100 and followed by "...".
                        if (productTitle.Length > 100)
                            productTitle = productTitle.Substring(0, 100) + "...";
                        
                        var reserved = String.Empty;
                        if (orderLine.Reserved)
                            reserved = "Mise de côté";

                        // The column order must match the table shown on the page.
                        var line = new object[]
                        {
                            internetOrder.Id,
                            productCode ?? string.Empty,
                            productTitle,
                            internetOrder.Customer?.Name ?? "<inconnu>",
                            orderLine.Quantity,
                            qtyInventory,
                            reserved,
                            internetOrder.SourceString,
                            Util.GetWebUrl(internetOrder.Id, false)
                        };
                        response.aaData.Add(line);
                    }
                }
            }
            
            return response;
        }
    }
}
