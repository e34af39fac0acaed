using Oblelor.Models;
using Microsoft.Extensions.Caching.Memory;
using Pos;
using Pos.Shared;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Generic SQL Server store for objects kept as one serialized blob in a "data" column keyed by
    /// an identity "id". Each instance owns its own memory cache of single objects plus one cached
    /// full list.
    /// </summary>
    public class SqlServerBaseAccess<T> : IInternalDatabase<T>, IStandardUpdate<T>, IDatabaseNotify<T> where T : class, IStandardObject
    {
        public IDatabase Db { get; }
        public event IDatabaseNotify<T>.Notice OnUpserting;
        public event IDatabaseNotify<T>.Notice OnUpserted;
        public event IDatabaseNotify<T>.Notice OnInserting;
        public event IDatabaseNotify<T>.Notice OnInserted;
        public event IDatabaseNotify<T>.NoticeWithPrevious OnUpdatingWithPrevious;
        public event IDatabaseNotify<T>.NoticeWithPrevious OnUpdatedWithPrevious;
        public event IDatabaseNotify<T>.Notice OnDeleting;
        public event IDatabaseNotify<T>.Notice OnDeleted;
        public event IDatabaseNotify<T>.NoticeType OnChanged;

        public DbQueryStats Stats { get; private set; } = new DbQueryStats();
        public ObjectType ObjType;
        public string SqlTable { get; }

        /// <summary>
        /// Single objects are keyed by their int Id, and the full list by the _findAllListInCache
        /// object, so the two kinds of entry never collide.
        /// </summary>
        private MemoryCache _caching = new MemoryCache(new MemoryCacheOptions());
        private readonly object _findAllListInCache = new object();

        protected SqlServerBaseAccess(ObjectType objectType,  string sqlTable, IDatabase db)
        {
            ObjType = objectType;
            SqlTable = sqlTable;
            Db = db;
        }

        public bool Delete(int id)
        {
            // Loads the row first so the delete events receive the full object. An unknown id
            // returns false and raises no event.
            var element = Get(id);
            if (element == null) return false;
            return Delete(element);
        }

        public bool Delete(T element)
        {
            return InternalDelete(element);
        }
        private bool InternalDelete(T element)
        {
            // Cache entries are dropped before the row is deleted, so no later Cache() call can
            // hand back the removed object. OnDeleted and OnChanged fire even when no row matched,
            // but the return value is then false.
            OnDeleting?.Invoke(element);
            _caching.Remove(element.Id);
            RemoveListFromCache();
            var res = DeleteInDatabase(element.Id);
            OnDeleted?.Invoke(element);
            OnChanged?.Invoke(element, UpdateStatus.Deleted);
            return res > 0;
        }

        private int DeleteInDatabase(int id)
        {
            return Sql.ExectSql($"delete from {SqlTable} where id = {id}");
        }


        public T Get(int id)
        {
            Stats.NbGet++;
            return SqlServerUtility.Get<T>(SqlTable, id);
        }

        public int Upsert(T element)
        {
            // Every step is timed and the timings are written to a per-type log file on each
            // upsert.
            var tracker = new TimeTracker();
            OnUpserting?.Invoke(element);
            tracker.Mark("OnUpserting");
            var res = InternalUpsert(element, tracker);
            // The element is cached only after InternalUpsert returns. If it throws, the cache and
            // the list are left untouched.
            AddToCache(element);
            tracker.Mark("AddToCache");
            RemoveListFromCache();
            tracker.Mark("RemoveListFromCache");
            OnUpserted?.Invoke(element);
            tracker.Mark("OnUpserted");
            LogFile.LogJson("time-tracker-" + element.ObjType, tracker, true, true);
            return res;
        }
        private int InternalUpsert(T element, TimeTracker timeTracker)
        {
            T previous = null;
            // Id 0 means new. The row is inserted empty to obtain an identity, and the data is
            // then written by the same InternalUpdate used for edits.
            if (element.Id == 0)
            {
                OnInserting?.Invoke(element);
                timeTracker.Mark("OnInserting");
                element.Id = InternalInsert(element);
                timeTracker.Mark("InternalInsert");
                try
                {
                    // If writing the data fails, the half-created row is removed so no empty
                    // "data" row is left behind. element.Id is reset to 0 before the exception is
                    // rethrown.
                    InternalUpdate(element);
                    timeTracker.Mark("InternalUpdate");
                }
                catch (Exception e)
                {
                    // Delete element from database directly, so that we don't re-cache Id
                    DeleteInDatabase(element.Id);
                    element.Id = 0;
                    timeTracker.Mark("DeleteInDatabase");
                    throw;
                }

                OnInserted?.Invoke(element);
                timeTracker.Mark("OnInserted");
            }
            else
            {
                // Read from the database, not the cache, so handlers get the stored state.
                // previous is null when the row is missing, and OnChanged then reports Created
                // even on this update path.
                previous = Get(element.Id); // For notification purpose
                timeTracker.Mark("Get");
                OnUpdatingWithPrevious?.Invoke(element, previous);
                timeTracker.Mark("OnUpdatingWithPrevious");
                InternalUpdate(element);
                timeTracker.Mark("InternalUpdate");
                OnUpdatedWithPrevious?.Invoke(element, previous);
                timeTracker.Mark("OnUpdatedWithPrevious");
            }

            OnChanged?.Invoke(element, previous != null ? UpdateStatus.Updated : UpdateStatus.Created);
            timeTracker.Mark("OnChanged");

            return element.Id;
        }



        /// <summary>
        /// The default inserts a null blob. Subclasses override this when their table has other
        /// required columns at insert time.
        /// </summary>
        protected virtual string GetInsertQuery(T p)
        {
            return $"insert into {SqlTable} (data) values (null)";
        }

        /// <summary>
        /// Used by Restore to re-insert a row under its old id.
        /// </summary>
        protected virtual string GetInsertQueryRestore(T element)
        {
            return $"insert into {SqlTable} (id, data) values ({element.Id}, null)";
        }

        protected int InternalInsert(T element)
        {
            using (var cn = Sql.GetConnection())
            {
                // Runs on the same connection so @@identity returns the id generated by this
                // insert. Note that @@identity also reflects inserts made by triggers.
                using (var cmd = new SqlCommand(GetInsertQuery(element) + "; select @@identity", cn))
                {
                    var res = Sql.DbNullToInt(cmd.ExecuteScalar());
                    element.Id = res;
                    return res;
                }
            }
        }
        protected void InternalRestore(T element)
        {
            using (var cn = Sql.GetConnection())
            {
                // IDENTITY_INSERT must be on within the same batch to write an explicit id.
                // Otherwise SQL Server rejects the insert.
                using (var cmd = new SqlCommand("SET  IDENTITY_INSERT [" + SqlTable + "] ON; " + GetInsertQueryRestore(element), cn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Overrides must still write the serialized blob, because Get and Find read only the data
        /// column.
        /// </summary>
        protected virtual void InternalUpdate(T element)
        {
            using (var cn = Sql.GetConnection())
            {

                using (var cmd = new SqlCommand("update " + SqlTable + " set Data= @pData where id = @pid", cn))
                {
                    cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized(element);
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = element.Id;
                    cmd.ExecuteNonQuery();
                }
            }

        }

        public IReadOnlyList<T> Find()
        {
            // Callers share the cached list instance, and it is rebuilt after any upsert, delete
            // or restore.
            if (_caching.TryGetValue(_findAllListInCache, out List<T> fromCache) && fromCache != null)
                return fromCache;

            Stats.NbSearch++;
            var list = new List<T>();
            using (var cn = Sql.GetConnection())
            {
                // Reads with nolock, so uncommitted rows may appear in the list.
                using (var cmd = Sql.CreateCommand(cn, "select data,id from " + SqlTable + " (nolock)"))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Note: smart hydrate use the cache to not re-hydrate already hydrated objects
                            list.Add(SmartHydrate(dr, this));
                        }
                        _caching.Set(_findAllListInCache, list);
                        return list;
                    }
                }
            }
        }

        public T Cache(int id)
        {
            // A missing id caches null through GetOrCreate with no expiry, so later calls keep
            // returning null until the cache is flushed.
            return _caching.GetOrCreate(id, (entry) =>
            {
                return Get(id);
            });
        }
        public T CacheOnly(int id)
        {
            _caching.TryGetValue(id, out T element);
            return element;
        }
        /// <summary>
        /// Fails when the id still exists. It re-creates the row with its original id and raises no
        /// events.
        /// </summary>
        public void Restore(T element)
        {
            if (Get(element.Id) != null)
                throw new OblelorException($"The {ObjType} #{element.Id} is already restored or never been deleted");
            InternalRestore(element);
            InternalUpdate(element);
            AddToCache(element);
            RemoveListFromCache();
        }
        public void AddToCache(T element)
        {
            // Single objects expire 35 minutes after being set. The full list has no expiry.
            _caching.Set(element.Id, element, TimeSpan.FromMinutes(35));
        }
        private void RemoveListFromCache()
        {
            _caching.Remove(_findAllListInCache);
        }

        public void CacheFlush()
        {
            // The old cache is disposed before being replaced, so a concurrent reader of the old
            // instance may hit ObjectDisposedException.
            _caching.Dispose();
            _caching = new MemoryCache(new MemoryCacheOptions());
        }

        public static T SmartHydrate(IDataReader dr, IInternalDatabase<T> db)
        {
            // The id column is required because cache lookup happens before deserializing. Already
            // cached objects are returned as they are, even if the row's blob is newer.
            if (!dr.HasColumn("id")) throw new OblelorException("The columns ID was not return in the DataSet, cannot use Smart hydrate");
            var id = Sql.DbNullToInt(dr["id"]);
            var previous = db.CacheOnly(id);
            if (previous != null)
                return previous;
            var element = SqlServerUtility.Deserialize<T>(Sql.DbNullToBytes(dr["data"]));
            db.AddToCache(element);
            return element;
        }

        public static T Deserialize(byte[] data)
        {
            return SqlServerUtility.Deserialize<T>(data);
        }

        public static byte[] Serialized(T data)
        {
            var ms = new MemoryStream();
            Serializer.Serialize(ms, data);
            return ms.ToArray();
        }
    }
}
