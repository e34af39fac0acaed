using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// A computed value with the objects it was computed from: a change to any of them makes the
    /// value stale.
    /// </summary>
    public class ResultAndDependencies<T>
    {
        public T Result { get; }
        public List<IdType> Dependencies { get; }

        public ResultAndDependencies(T result, List<IdType> dependencies)
        {
            Result = result;
            Dependencies = dependencies ?? new List<IdType>();
        }
    }
}
