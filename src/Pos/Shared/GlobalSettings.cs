using Oblelor;

namespace Pos.Shared
{
    /// <summary>
    /// The settings of the default database.
    /// </summary>
    public static class GlobalSettings
    {
        public static ISettings DefaultNotNull => GlobalDb.Default?.Settings ?? Settings.Current;
    }
}
