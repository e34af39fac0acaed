using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// A store over an internal database that re-raises its write events as plain actions.
    /// </summary>
    public class DatabaseWithNotification<T> where T : class
    {
        protected readonly IInternalDatabase<T> InternalDb;

        public event Action<T> OnUpserting;
        public event Action<T> OnUpserted;
        public event Action<T> OnInserting;
        public event Action<T> OnInserted;
        public event Action<T, T> OnUpdatedWithPrevious;
        public event Action<T> OnDeleted;
        public event Action<T, UpdateStatus> OnChanged;

        public DatabaseWithNotification(IInternalDatabase<T> internalDb)
        {
            InternalDb = internalDb;
            // Only an internal store that implements IDatabaseNotify<T> is relayed. Otherwise none
            // of the events below is ever raised.
            if (internalDb is IDatabaseNotify<T> notify)
            {
                // Each handler reads the public event when it is raised, so subscribers added
                // after construction still receive it. OnUpdatingWithPrevious and OnDeleting are
                // not relayed.
                notify.OnUpserting += e => OnUpserting?.Invoke(e);
                notify.OnUpserted += e => OnUpserted?.Invoke(e);
                notify.OnInserting += e => OnInserting?.Invoke(e);
                notify.OnInserted += e => OnInserted?.Invoke(e);
                notify.OnUpdatedWithPrevious += (e, previous) => OnUpdatedWithPrevious?.Invoke(e, previous);
                notify.OnDeleted += e => OnDeleted?.Invoke(e);
                notify.OnChanged += (e, status) =>
                {
                    // Changed runs first, so a subclass has handled the write before any OnChanged
                    // subscriber sees it.
                    Changed(e, status);
                    OnChanged?.Invoke(e, status);
                };
            }
        }

        /// <summary>
        /// Called after each write, before the OnChanged subscribers.
        /// </summary>
        protected virtual void Changed(T element, UpdateStatus status)
        {
        }

        public T Get(int id) => InternalDb.Get(id);
        public IReadOnlyList<T> Find() => InternalDb.Find();
        public int Upsert(T element) => InternalDb.Upsert(element);
        public bool Delete(int id) => InternalDb.Delete(id);
        public T Cache(int id) => InternalDb.Cache(id);
        public void CacheFlush() => InternalDb.CacheFlush();
    }
}
