namespace Oblelor.Database
{
    /// <summary>
    /// What happened to an object in a store.
    /// </summary>
    public enum UpdateStatus
    {
        Created,
        Updated,
        Deleted
    }
}
