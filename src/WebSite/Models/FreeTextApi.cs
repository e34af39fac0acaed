namespace WebSite.Models
{
    /// <summary>
    /// Title and raw HTML for a free-text home page module.
    /// </summary>
    public class FreeTextApi
    {
        public string Title;
        public string Html;
    }
}
