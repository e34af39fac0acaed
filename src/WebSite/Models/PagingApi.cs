namespace WebSite.Models
{
    /// <summary>
    /// Paging position of a listing, by page and by product.
    /// </summary>
    public class PagingApi
    {
        public int PageIndex;
        public int PageTotal;

        public int ProductIndexStart;
        public int ProductIndexLast;
        public int ProductIndexTotal;
    }
}
