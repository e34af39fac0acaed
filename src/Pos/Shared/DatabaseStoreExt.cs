namespace Pos.Shared
{
  public static class DatabaseStoreExt
  {
    /// <summary>
    /// Saves the store in the database of the site.
    /// </summary>
    public static void Save(Oblelor.Store store)
    {
      Oblelor.GlobalDb.DefaultNotNull.Stores.Upsert(store);
    }
  }
}
