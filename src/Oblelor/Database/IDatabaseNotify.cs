namespace Oblelor.Database
{
    /// <summary>
    /// Events a store raises around its writes (see SqlServerBaseAccess).
    /// </summary>
    public interface IDatabaseNotify<T>
    {
        event IDatabaseNotify<T>.Notice OnUpserting;
        event IDatabaseNotify<T>.Notice OnUpserted;
        event IDatabaseNotify<T>.Notice OnInserting;
        event IDatabaseNotify<T>.Notice OnInserted;
        /// <summary>
        /// Handlers of NoticeWithPrevious receive both the element and the previous one.
        /// </summary>
        event IDatabaseNotify<T>.NoticeWithPrevious OnUpdatingWithPrevious;
        event IDatabaseNotify<T>.NoticeWithPrevious OnUpdatedWithPrevious;
        event IDatabaseNotify<T>.Notice OnDeleting;
        event IDatabaseNotify<T>.Notice OnDeleted;
        event IDatabaseNotify<T>.NoticeType OnChanged;

        /// <summary>
        /// These delegates are declared inside the generic interface, so each T has its own Notice,
        /// NoticeWithPrevious and NoticeType types. Handlers must match them, not Action&lt;T&gt;.
        /// </summary>
        public delegate void Notice(T element);
        public delegate void NoticeWithPrevious(T element, T previous);
        public delegate void NoticeType(T element, UpdateStatus status);
    }
}
