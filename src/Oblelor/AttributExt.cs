/*
 * Extension deciding whether an attribute may be attached to a product.
 */
using System.Linq;
using Pos.Shared;

namespace Oblelor
{
    public static class AttributExt
    {
        public static bool CanBeAssignedToProduct(this Attribut att, Pos.Shared.Product product)
        {
            // Allowed when no category restriction exists, the product already holds values for
            // it, or any category overlaps.
            return att.IdCategories == null || (product.GetAttribValues(att.Id) != null) ||
                product.IdCategoriesComplete.Intersect(att.IdCategories).Any();
        }
    }
}
