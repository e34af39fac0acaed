using Oblelor.Api;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Web;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Reads a recount file of "code;qty" lines and stores them as one Inventory transaction for
    /// the store given in idStore.
    /// </summary>
    public class AdminApiInventoryUploadFile : ApiBaseJson 
    {
        public override string HandlerPath => "/admin/api/inventory-recount/upload";

        public override object _ProcessRequest(HttpContext context)
        {
            Transaction trans = new Transaction();
            trans.Type = TransactionType.Inventory;
            trans.IdStore = Util.StrToInt(context.Request.QueryString["idStore"], 0);
            trans.Lines = new List<TransactionLine>();
            // A missing or non-numeric idStore parses to 0 and is rejected before the product
            // table is loaded.
            if (trans.IdStore==0)
            {
                throw new Exception("idStore not specify");
            }
            // Maps every barcode or id to its product. When two products share a code, the one
            // enumerated last wins.
            var dict = new Dictionary<string, Product>();
            foreach (var product in Product.FindAll(false))
            {
                foreach (var code in product.BarCodesOrId)
                {
                    dict[code] = product;
                }
            }

            int nItem = 0;
            using (var reader=new System.IO.StreamReader(context.Request.InputStream))
            {
                string line;
                while ((line=reader.ReadLine())!=null)
                {
                    var tokens = line.Split(';');
                    Product product;
                    // A line that doesn't have exactly two fields, or whose code is unknown, is
                    // skipped and not counted.
                    if (tokens.Length == 2 && 
                        dict.TryGetValue(tokens[0], out product))
                    {
                        trans.Lines.Add(new TransactionLine()
                        {
                            IdProduct = product.Id,
                            Qty = -Util.StrToDecimal(tokens[1])
                        });
                        nItem++;
                    }
                }
            }

            trans.Save();
            // Returns the number of accepted lines, not the sum of their quantities.
            return nItem;
        }
    }
}
