using System;
using System.Collections.Generic;
using Oblelor.Models;

namespace Oblelor.Database
{
    /// <summary>
    /// Cache of values computed by a function, each kept with the objects it was computed from:
    /// a reported change to one of those objects (or to the key object itself) drops the value,
    /// which is computed again on the next Get.
    /// </summary>
    public class Caching<TKey, TValue>
    {
        readonly Func<TKey, ResultAndDependencies<TValue>> _getFunc;
        readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        readonly Dictionary<IdType, HashSet<TKey>> _keysByDependency = new Dictionary<IdType, HashSet<TKey>>();
        readonly object _lock = new object();

        public Caching(Func<TKey, ResultAndDependencies<TValue>> getFunc)
        {
            _getFunc = getFunc;
        }

        public TValue Get(TKey key)
        {
            lock (_lock)
            {
                if (_values.TryGetValue(key, out var value))
                    return value;
            }

            // Computed outside the lock: the function may read other cached data.
            var result = _getFunc(key);
            lock (_lock)
            {
                _values[key] = result.Result;
                foreach (var dependency in result.Dependencies)
                    AddKeyDependency(dependency, key);
                if (key is IStandardObject keyObject)
                    AddKeyDependency(new IdType(keyObject.ObjType, keyObject.Id), key);
            }
            return result.Result;
        }

        /// <summary>
        /// Sets a value computed elsewhere; it is dropped when the key object changes.
        /// </summary>
        public void SetToCaching(TKey key, TValue value)
        {
            lock (_lock)
            {
                _values[key] = value;
                if (key is IStandardObject keyObject)
                    AddKeyDependency(new IdType(keyObject.ObjType, keyObject.Id), key);
            }
        }

        /// <summary>
        /// Drops every value that depends on the object, and the value keyed by it.
        /// </summary>
        public void ReportObjectChange(IStandardObject element)
        {
            if (element == null) return;
            var idType = new IdType(element.ObjType, element.Id);
            lock (_lock)
            {
                if (_keysByDependency.TryGetValue(idType, out var keys))
                {
                    foreach (var key in keys)
                        _values.Remove(key);
                    _keysByDependency.Remove(idType);
                }
                if (element is TKey elementKey)
                    _values.Remove(elementKey);
            }
        }

        private void AddKeyDependency(IdType idType, TKey key)
        {
            if (!_keysByDependency.TryGetValue(idType, out var keys))
            {
                keys = new HashSet<TKey>();
                _keysByDependency[idType] = keys;
            }
            keys.Add(key);
        }
    }
}
