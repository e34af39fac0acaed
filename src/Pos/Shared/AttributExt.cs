using Oblelor;
using Oblelor.Database;
using WebSite;
using Pos;
using System.Collections.Generic;
using System.Linq;
using WebSite.Models;

namespace Pos.Shared
{
    public static class AttributExt
    {
        /// <summary>
        /// With a null attributeToExport all values are exported; otherwise only values whose id is
        /// in the set, in ValuesSorted order.
        /// </summary>
        public static MiniAttrib ToMini(this Attribut attribut,  bool includeImage, HashSet<ushort> attributeToExport = null)
        {
            var miniAttrib = new MiniAttrib();
            miniAttrib.Id = attribut.Id;
            miniAttrib.Title = attribut.Name;
            miniAttrib.Values = new List<MiniAttribValue>();
            foreach (var value in attribut.ValuesSorted)
            {
                if (attributeToExport == null || attributeToExport.Contains(value.Id))
                {
                    var miniAttribVal = new MiniAttribValue();
                    miniAttribVal.Id = value.Id;
                    miniAttribVal.Text = value.Title;
                    if (includeImage)
                    {
                        // The image alt text combines the attribute name and the value title.
                        var url = Product.GetUrlPicture(value.IdImage, attribut.Name + " " + value.Title);
                        miniAttribVal.UrlImage = url;
                    }
                    miniAttrib.Values.Add(miniAttribVal);
                }
            }
            return miniAttrib;
        }
    }
}
