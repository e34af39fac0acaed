using System;
using System.Data;

namespace WebSite
{
    /// <summary>
    /// IDataRecord extension methods.
    /// </summary>
    public static class DataRecordExtensions
    {
        /// <summary>
        /// Checks if this <see cref="IDataRecord"/> have the specified column.
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>True if the column was present.</returns>
        public static bool HasColumn(this IDataRecord dr, string columnName)
        {
            // Column names are compared ignoring case, so "ID" matches "id". A record with no
            // fields returns false.
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
