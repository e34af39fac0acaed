namespace WebSite {
    using Newtonsoft.Json;
    using Pos.Shared;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Member order sets the order of fields in data contract serialization; Json.NET also reads
    /// these attributes.
    /// </summary>
    [DataContract]
    public class InfoBox {

        [DataMember(Order = 1)] public int       Id              { get; set; }
        [DataMember(Order = 2)] public string    Lang            { get; set; }
        [DataMember(Order = 3)] public string    Title1          { get; set; }
        [DataMember(Order = 6)] public string    Title2          { get; set; }
        [DataMember(Order = 4)] public string    UrlNavigation   { get; set; }
        [DataMember(Order = 5)] public string    UrlImage        { get; set; }
        [DataMember(Order = 7)] public int       DisplayOrder    { get; set; }

        public string RenderHtml() {

            var sb = new StringBuilder();
            // Without a navigation URL the box is a div, not a link.
            var a = string.IsNullOrWhiteSpace(UrlNavigation) ? "div" : "a";
            // Only single quotes in the alt text are escaped, because it is written between single
            // quotes.
            sb.Append($"<{a} class=\"infoBoxHomePage  col-12 col-sm-4\" href=\"{UrlNavigation}\"><img src=\"{UrlImage}\" alt='{Title1?.Replace("'", "&#39;")}' />");
            if (!string.IsNullOrWhiteSpace(Title1))
                sb.Append($"<span class=title1>{Title1}</span>");
            if (!string.IsNullOrWhiteSpace(Title2))
                sb.Append($"<span class=title2>{Title2}</span>");

            sb.Append("</" + a + ">");

            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the set has no boxes. When only the current language is wanted, boxes
        /// in other languages are skipped but the row wrapper is still written.
        /// </summary>
        public static string RenderSet(int set, bool currentLangOnly) {
            var infoBoxes = LoadFromSettings(set);
            if (infoBoxes == null || infoBoxes.Count == 0) {
                return null;
            }
            var sb = new StringBuilder();
            sb.Append($"<div class=\"row set{set}\">");
            foreach (var infoBox in infoBoxes) {
                if (currentLangOnly && infoBox.Lang != Translation.Lang)
                    continue;
                sb.Append(infoBox.RenderHtml());
            }
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Set 1 reads InfoBoxes and any other number reads InfoBoxes2. JSON that cannot be read is
        /// logged and gives an empty list, never null.
        /// </summary>
        public static List<InfoBox> LoadFromSettings(int set = 1) {

            List<InfoBox> list = null;
            var json = set == 1 ? Settings.Current.InfoBoxes : Settings.Current.InfoBoxes2;
            if (!string.IsNullOrWhiteSpace(json)) {
                try {
                    list = JsonConvert.DeserializeObject<List<InfoBox>>(json);
                } catch (Exception ex) {
                    ExceptionLog.Log("Error while de-serializing InfoBoxes", ex);
                }
            }

            if (list == null)
                list = new List<InfoBox>();

            return list.OrderBy(b => b.DisplayOrder).ToList();
        }

        public static void SaveToSettings(List<InfoBox> boxes, int set) {

            // Order values are renumbered 10, 20, 30, ... leaving room to insert between boxes;
            // ties keep their input order.
            int displayOrder = 10;
            foreach (var box in boxes.OrderBy(b => b.DisplayOrder)) {
                box.DisplayOrder = displayOrder;
                displayOrder += 10;
            }

            if (set == 1) {
                Settings.Current.InfoBoxes = JsonConvert.SerializeObject(boxes);
                Settings.Current.Update("_InfoBoxes", Settings.Current.InfoBoxes);
            } else {
                Settings.Current.InfoBoxes2 = JsonConvert.SerializeObject(boxes);
                Settings.Current.Update("_InfoBoxes2", Settings.Current.InfoBoxes2);
            }
        }
    }
}
