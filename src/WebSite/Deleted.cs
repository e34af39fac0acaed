using System;
using Oblelor;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite
{
    /// <summary>
    /// Archives a deleted object as JSON, invalidates the promotion cache and broadcasts the
    /// deletion.
    /// </summary>
    public static class Deleted<T>
    {
        public static void DeleteObject<TObj>(TObj obj, IDatabase db = null)
            where TObj : IProtoBufSerializable
        {
            DeleteObject(
                obj.Id,
                obj.ObjType,
                JsonConvert.SerializeObject(obj, Util.JsonSettingsNoDefault.Formatting, Util.JsonSettingsNoDefault),
                db,
                broadcaster: null
            );
        }

        public static void DeleteObject(int id, ObjectType type, T obj, IDatabase db = null, Oblelor.Com.IBroadcaster broadcaster = null)
        {
            DeleteObject(
                id,
                type,
                JsonConvert.SerializeObject(obj, Util.JsonSettingsNoDefault.Formatting, Util.JsonSettingsNoDefault),
                db,
                broadcaster
            );
        }

        public static void DeleteObject(int id, ObjectType type, string data, IDatabase database, Oblelor.Com.IBroadcaster broadcaster)
        {
            DeletedObjectRaw obj = new DeletedObjectRaw();
            obj.Id = id;
            obj.Type = type;
            obj.Data = data;
            obj.Date = DateTime.UtcNow;

            // When no database or broadcaster is given, the global defaults are used.
            if (database == null)
                database = GlobalDb.DefaultNotNull;
            database.DeleteObject(obj);

            // Every deletion bumps this version, whatever the object type.
            Promotion.CacheVersion++;

            if (broadcaster == null)
                broadcaster = CommunicationServer.Current;

            broadcaster.BroadcastDelete(new Oblelor.Models.StandardObject(type, id));
        }
    }
}
