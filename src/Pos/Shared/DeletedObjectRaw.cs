using System;

namespace Pos.Shared
{
    /// <summary>
    /// Archive row of a deleted object: its type, id, JSON data and the UTC date of deletion
    /// (table DeletedObjects, written by IDatabase.DeleteObject).
    /// </summary>
    public class DeletedObjectRaw
    {
        public int Id { get; set; }
        public ObjectType Type { get; set; }
        public string Data { get; set; }
        public DateTime Date { get; set; }
    }
}
