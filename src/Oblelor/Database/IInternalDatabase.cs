using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Storage of one kind of object, with its own cache.
    /// </summary>
    public interface IInternalDatabase<T>
    {
        T Get(int id);
        IReadOnlyList<T> Find();
        int Upsert(T element);
        bool Delete(int id);
        T Cache(int id);
        T CacheOnly(int id);
        void AddToCache(T element);
        void CacheFlush();
    }

    /// <summary>
    /// Storage that writes one object at a time.
    /// </summary>
    public interface IStandardUpdate<T>
    {
        int Upsert(T element);
        bool Delete(int id);
    }
}
