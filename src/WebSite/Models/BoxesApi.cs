using System.Collections.Generic;

namespace WebSite.Models
{
    /// <summary>
    /// Title and list of info boxes for a home page boxes module.
    /// </summary>
    public class BoxesApi
    {
        public string Title;
        public List<InfoBox> Boxes;
    }
}
