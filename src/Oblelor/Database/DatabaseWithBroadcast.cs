using Oblelor.Com;
using Oblelor.Database.SqlServer;
using Oblelor.Models;
using WebSite;

namespace Oblelor.Database
{
    /// <summary>
    /// A store whose writes are sent to the connected clients: a saved object is broadcast, a
    /// deleted one is archived in the deleted objects and its deletion broadcast.
    /// </summary>
    public class DatabaseWithBroadcast<T> : DatabaseWithNotification<T> where T : class, IStandardObject
    {
        protected readonly IBroadcaster Broadcaster;

        public DatabaseWithBroadcast(IInternalDatabase<T> internalDb, IBroadcaster broadcaster) : base(internalDb)
        {
            Broadcaster = broadcaster;
        }

        protected override void Changed(T element, UpdateStatus status)
        {
            if (status == UpdateStatus.Deleted)
            {
                // Archives the object (the database of the internal store, or the default one)
                // and broadcasts the deletion.
                var db = (InternalDb as SqlServerBaseAccess<T>)?.Db;
                Deleted<T>.DeleteObject(element.Id, element.ObjType, element, db, Broadcaster);
            }
            else
            {
                Broadcaster?.Broadcast(element);
            }
        }
    }
}
