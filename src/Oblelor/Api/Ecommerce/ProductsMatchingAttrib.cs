using System.Collections.Generic;
using Oblelor.Database;

namespace Oblelor.Api.Ecommerce
{
    /// <summary>
    /// Pairs an attribute id and value ids with product ids; holds no logic.
    /// </summary>
    public class ProductsMatchingAttrib
    {
        public int IdAttribut;
        public List<ushort> Values;
        public List<int> IdProducts;
    }
}
