using System.Collections.Generic;

namespace Oblelor.Modules
{
    //https://www.w3schools.com/tags/ref_meta.asp
    public class HtmlHeaderElement
    {
        /// <summary>
        /// Tag name of a header element such as meta; attributes are kept as name/value pairs.
        /// </summary>
        public HtmlHeaderElement(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; set; }

        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
    }
}
