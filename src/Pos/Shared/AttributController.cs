using System;
using System.Data.SqlClient;
using Oblelor;
using Oblelor.Database;
using WebSite;
using Pos;

namespace Pos.Shared
{
    public class AttributController
    {
        private readonly Oblelor.IDatabase _db;

        public AttributController(Oblelor.IDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// For attributes added to the description, the value text is appended to the French and
        /// English titles of every product using it before the attribute is deleted, so the text
        /// survives the removal.
        /// </summary>
        public void Delete(Attribut att)
        {
            if (att.AddToDescription)
            {
                foreach (var product in Product.FindAll(false))
                {
                    if (product.IsAttributSet(att))
                    {
                        var attsValues = product.GetAttribValuesComplete(att);
                        // Empty titles are left alone so a bare value does not become the whole
                        // title.
                        if (!String.IsNullOrWhiteSpace(product.TitleFr))
                            product.TitleFr = product.TitleFr + " " + att.GetValueStr(attsValues, "fr");
                        if (!String.IsNullOrWhiteSpace(product.TitleEn))
                            product.TitleEn = product.TitleEn + " " + att.GetValueStr(attsValues, "en");
                        product.Save();
                    }
                }
            }
            att.Delete();
        }
    }
}
