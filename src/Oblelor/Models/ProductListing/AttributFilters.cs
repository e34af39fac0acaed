using Oblelor.Views.ProductListing;
using System.Collections.Generic;

namespace Oblelor.Models.ProductListing
{
    /// <summary>
    /// One attribute with the value counts shown as filter choices; Filters starts empty.
    /// </summary>
    public class AttributFilters
    {
        public int IdAttribute { get; set; }
        public string Label { get; set; }
        public List<AttributeValueCount> Filters { get; set; } = new List<AttributeValueCount>();

        public AttributFilters(Oblelor.Attribut attribut)
        {
            IdAttribute = attribut.Id;
            Label = attribut.Name;
        }
    }
}
