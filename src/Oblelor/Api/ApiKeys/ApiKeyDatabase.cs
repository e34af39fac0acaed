using Oblelor.Database;

namespace Oblelor.Api.ApiKeys
{
    /// <summary>
    /// Adds nothing to DatabaseWithNotification; it gives ApiKey storage its own type.
    /// </summary>
    public class ApiKeyDatabase : DatabaseWithNotification<ApiKey>
    {
        public ApiKeyDatabase(IInternalDatabase<ApiKey> internalDb) : base(internalDb)
        {
        }
    }
}
