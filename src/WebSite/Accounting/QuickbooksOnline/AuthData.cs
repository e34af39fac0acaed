namespace WebSite.Accounting.QuickbooksOnline
{
    /// <summary>
    /// Holds the OAuth tokens and company id used by the QuickBooks calls; kept in a static field
    /// for the whole process.
    /// </summary>
    public class AuthData
    {
        public string AccessToken;
        public string RefreshToken;
        public string RealmId;
        public string Csrf;

        public static AuthData Current;

        public void Save()
        {
            Current = this;
        }

        public static AuthData Load()
        {
            // Returns a new empty instance; it does not read back what Save stored.
            return new AuthData();
        }
    }
}
