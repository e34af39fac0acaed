using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebSite.Models;
using Pos.Shared;

namespace WebSite.Models.LdJson
{
    public class Breadcrumb
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "@context")]
        public string context = "http://schema.org/";

        [Newtonsoft.Json.JsonProperty(PropertyName = "@type")]
        public string type = "BreadcrumbList";

        public List<ListItem> itemListElement;

        /// <summary>
        /// With null links there is no list at all, not even the final page. Entries without a URL
        /// are skipped and do not consume a position, so positions stay consecutive from 1 and the
        /// final page is last.
        /// </summary>
        public Breadcrumb(List< ListingApi.Link> links, Uri baseUrl, string finaleUrl, string title)
        {
            if (links != null)
            {
                itemListElement = new List<ListItem>();
                var position = 1;
                foreach (var link in links)
                {
                    if (!string.IsNullOrWhiteSpace(link.Url))
                    {
                        // Relative link URLs are resolved against baseUrl to absolute ones.
                        itemListElement.Add(new ListItem() { item = new Uri(baseUrl, link.Url).ToString(), name = link.Title, position = position++});
                    }
                }
                itemListElement.Add(new ListItem() { item = new Uri(baseUrl, finaleUrl).ToString(), name = title, position = position });
            }
        }

        /// <summary>
        /// Emits a script element for inline markup; a closing script tag in a title is escaped so
        /// it cannot end the element early.
        /// </summary>
        public string GetJavascript()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<script type=\"application/ld+json\">");
            sb.Append(System.Text.RegularExpressions.Regex.Replace(Newtonsoft.Json.JsonConvert.SerializeObject(this, Util.JsonSettings),
                "</(script)", @"<\/$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
            sb.Append("</script>");
            return sb.ToString();
        }
    }

    public class ListItem
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "@type")]
        public string type = "ListItem";

        public int position;

        public string name;

        public string item;
    }

}
