namespace Oblelor
{
    /// <summary>
    /// The database of the running program, set once at start-up.
    /// </summary>
    public static class GlobalDb
    {
        public static IDatabase Default { get; set; }

        /// <summary>
        /// Throws when the start-up has not set the database yet.
        /// </summary>
        public static IDatabase DefaultNotNull => Default ?? throw new OblelorException("The database is not initialized (GlobalDb.Default)");

        /// <summary>
        /// Points of sale (tills) of the default database.
        /// </summary>
        public static class POS
        {
        }
    }
}
