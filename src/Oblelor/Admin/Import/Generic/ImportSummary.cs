namespace Oblelor.Admin.Import.Generic
{
    public class ImportSummary
    {
        public ElementSummary Products;
        public ElementSummary Categories;
        public ElementSummary Brands;
        public ElementSummary Suppliers;
        public ElementSummary Variants;
        public ElementSummary Attributes;
        public ElementSummary Images;
        public ElementSummary Inventory;
    }
    /// <summary>
    /// Created and updated counts for one kind of element. The default value is zero counts, and +
    /// adds both fields so recursive results can be summed.
    /// </summary>
    public record struct ElementSummary
    {
        public int NbCreated;
        public int NbUpdated;

        public static ElementSummary operator +(ElementSummary a, ElementSummary b)
        {
            return new ElementSummary
            {
                NbCreated = a.NbCreated + b.NbCreated,
                NbUpdated = a.NbUpdated + b.NbUpdated
            };
        }
    }
}
