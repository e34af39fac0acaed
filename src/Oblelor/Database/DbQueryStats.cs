namespace Oblelor.Database
{
    /// <summary>
    /// Counts of the queries a store sent to the database: single gets and full searches.
    /// </summary>
    public class DbQueryStats
    {
        public int NbGet { get; set; }
        public int NbSearch { get; set; }
    }
}
