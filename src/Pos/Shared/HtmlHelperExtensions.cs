/*
 * Static helpers for web pages and general data: writing server objects into pages as JavaScript
 * variables, linking CSS and scripts with a file-time version, searching and replacing text,
 * medians and rounding, merging dictionary values, and turning plain text or videos into HTML.
 * Many are extension methods, several share Util's JSON settings and parsers, and neither class
 * keeps state between calls.
 */
using System.Collections.Generic;
using System.Net.Http;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WebSite;
using Oblelor;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Pos.Shared;
using System.Collections;
using System.IO;
using System.Web.UI.HtmlControls;
using Pos.Shared.Rpc;

namespace Pos.Shared
{
    public static class UtilWeb
    {
        public static string GetDomainFromEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return email;
            return email.Substring(email.IndexOf("@") + 1).ToLower();
        }

        public static string RegisterJavascriptVariable(this Control ctrl, string variableName, object data)
        {
            return _RegisterJavascriptVariable(ctrl, variableName, data, true);
        }

        public static string RegisterJsCompact(this Control ctrl, string variableName, object data)
        {
            return _RegisterJavascriptVariable(ctrl, variableName, data, false);
        }

        /// <summary>
        /// Builds "var name = json;", registers it on the page through ScriptManager and returns
        /// the same line; null data registers nothing and returns null.
        /// </summary>
        static string _RegisterJavascriptVariable(Control ctrl, string variableName, object data, bool includeJsonDefault)
        {
            if (data == null) return null;

            string jsData;
            // A string that begins with { or [ is taken as ready JSON and inserted verbatim; any
            // other string is serialized, so it ends up as a quoted JavaScript string.
            if (data is string && (((string)data).StartsWith("{") || ((string)data).StartsWith("["))) // Too many places use that method and sent string by mistake :(
            {
                jsData = (string)data;
            }
            else
            {
                jsData = JsonConvert.SerializeObject(data, includeJsonDefault ? Util.JsonSettings : Util.JsonSettingsNoDefault);
            }

            // JavaScript reads <\/script as the same text, but the HTML parser no longer sees a
            // closing tag inside the block.
            jsData = Regex.Replace(jsData, "</(script)", @"<\/$1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); // prevent breaking out of our script tag

            string line = "var " + variableName + " = " + jsData + ";";
            // ScriptManager treats a second block with the same type and key as a duplicate, so
            // only the first value registered for a name is emitted.
            ScriptManager.RegisterClientScriptBlock(ctrl, ctrl.GetType(), variableName, line, true);
            return line;
        }

        /// <summary>
        /// The ?v= value is the file's last write time as 12-hour "hhmmss" with no date, so a file
        /// written at 14:05:09 is linked as ?v=020509. MapPath relies on HttpContext.Current, so
        /// this works only during a request.
        /// </summary>
        public static void AddCss(this Page page, string cssFilename)
        {
            HtmlLink css = new HtmlLink();
            css.Href = cssFilename + "?v=" + File.GetLastWriteTime(System.Web.HttpContext.Current.Server.MapPath(cssFilename)).ToString("hhmmss");
            css.Attributes["rel"] = "stylesheet";
            css.Attributes["type"] = "text/css";
            css.Attributes["media"] = "all";
            page.Header.Controls.Add(css);
        }

        public static void AddJs(this Page page, string jsFilename, bool endOfPage = false)
        {
            // Keyed by jsFilename, with the same ?v= stamp as AddCss, so adding one file twice
            // includes it once.
            ScriptManager.RegisterClientScriptInclude(page, page.GetType(), jsFilename, jsFilename + "?v=" + File.GetLastWriteTime(System.Web.HttpContext.Current.Server.MapPath(jsFilename)).ToString("hhmmss"));
        }

        public static string JsInclude(this Page page, string jsFilename)
        {
            string url = jsFilename + "?v=" + File.GetLastWriteTime(System.Web.HttpContext.Current.Server.MapPath(jsFilename)).ToString("hhmmss");
            return "<script language=\"JavaScript\" type=\"text/javascript\" src=\"" + url + "\"></script>";
        }

        public static string SerializeObject(object obj)
        {
            if (obj == null) return null;
            return JsonConvert.SerializeObject(obj, Util.JsonSettings);
        }

        public static double? Median<T>(this IEnumerable<T> source)
        {
            if (Nullable.GetUnderlyingType(typeof(T)) != null)
                source = source.Where(x => x != null);
            int count = source.Count();
            if (count == 0)
            {
                return null;
            }
            source = source.OrderBy(n => n);
            int middleIndex = count / 2;
            // An even count averages the two middle values: {4, 1, 3, 2} sorts to 1, 2, 3, 4,
            // middleIndex is 2, result (2 + 3) / 2 = 2.5; odd {5, 1, 3} gives 3.
            if (count % 2 == 0)
            {
                return (Convert.ToDouble(source.ElementAt(middleIndex - 1)) + Convert.ToDouble(source.ElementAt(middleIndex))) / 2.0;
            }
            else
            {
                return Convert.ToDouble(source.ElementAt(middleIndex));
            }
        }

        public static void SerializedToJsonFile(object obj, string path)
        {
            // File.CreateText creates or overwrites the file; output is indented and null members
            // are left out, using a new serializer instead of Util's settings.
            using (StreamWriter file = File.CreateText(path))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;
                serializer.NullValueHandling = NullValueHandling.Ignore;
                serializer.Serialize(file, obj);
            }
        }

        public static string VisilityClass(bool isVisible)
        {
            if (isVisible) return null;
            return "hide";
        }

        public static TimeSpan Sum<TSource>(this IEnumerable<TSource> source, Func<TSource, TimeSpan> selector)
        {
            return source.Select(selector).Aggregate(TimeSpan.Zero, (t1, t2) => t1 + t2);
        }

        public static string DateToStringAjax(DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue) return string.Empty;
            return dateTime.ToString("yyyy-MM-dd");
        }

        public static string DateToString(DateTime date)
        {
            if (date == DateTime.MinValue) return string.Empty;
            return string.Format("{0:m} {1:yyyy}", date, date);
        }

        public static DateTime GetCurrentDate()
        {
            return Round(DateTime.Now, TimeSpan.FromSeconds(.1));
        }

        public static TimeSpan Round(this TimeSpan time, TimeSpan roundingInterval, MidpointRounding roundingType = MidpointRounding.ToEven)
        {
            // Ticks are divided as decimal so the fraction survives until rounding: 0.15 s is
            // 1,500,000 ticks over 1,000,000, that is 1.5, which ToEven rounds to 2, giving 0.2 s.
            // A zero interval throws DivideByZeroException.
            return new TimeSpan(Convert.ToInt64(Math.Round(time.Ticks / (decimal)roundingInterval.Ticks, roundingType)) * roundingInterval.Ticks);
        }

        public static DateTime Round(this DateTime datetime, TimeSpan roundingInterval)
        {
            // Subtracting DateTime.MinValue turns the date into a TimeSpan of its ticks; the
            // rebuilt DateTime has Kind Unspecified whatever the input's Kind.
            return new DateTime((datetime - DateTime.MinValue).Round(roundingInterval, MidpointRounding.ToEven).Ticks);
        }

        public static string StripHTML(string HTMLText, bool decode = true)
        {
            // Removes everything from a < to the next >, and null input throws. Decoding runs
            // after stripping, so encoded tags such as &lt;b&gt; come out as a literal <b>.
            Regex reg = new Regex("<[^>]+>", RegexOptions.IgnoreCase);
            var stripped = reg.Replace(HTMLText, "");
            if (!decode) return stripped;
            return HttpUtility.HtmlDecode(stripped);
        }

        /// <summary>
        /// Replaces every match of pattern using comparisonType, which defaults to case-insensitive
        /// in the current culture; a null original gives null, and an empty pattern or no match
        /// returns original itself.
        /// </summary>
        public static string Replace(string original, string pattern, string replacement, StringComparison comparisonType = StringComparison.CurrentCultureIgnoreCase, int stringBuilderInitialSize = -1)
        {
            if (original == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(pattern))
            {
                return original;
            }

            int posCurrent = original.IndexOf(pattern, comparisonType);

            if (posCurrent == -1)
            {
                return original;
            }

            var result = new StringBuilder(stringBuilderInitialSize < 0 ? Math.Min(4096, original.Length) : stringBuilderInitialSize);
            int lastPos = 0;
            int lenPattern = pattern.Length;

            while (posCurrent >= 0)
            {
                result.Append(original, lastPos, posCurrent - lastPos);
                result.Append(replacement);

                // The search resumes after the match, so matches never overlap and the inserted
                // replacement is not searched: "aaa" with pattern "aa" and replacement "X" gives
                // "Xa".
                lastPos = posCurrent + lenPattern;

                posCurrent = original.IndexOf(pattern, lastPos, comparisonType);
            }

            result.Append(original, lastPos, original.Length - lastPos);

            return result.ToString();
        }

        public static string CleanText(string input)
        {
            // Removes every "()", then trims spaces, hyphens, en dashes, periods, colons and
            // apostrophes from both ends: " - Red () ." gives "Red". Null gives null.
            return input?.Replace("()", null).Trim("- –.:'".ToArray());
        }

        public static string FindBetween(string tokenBefore, string tokenAfter, string data, int startIndex = 0)
        {
            int indexAfter;
            return FindBetween(tokenBefore, tokenAfter, data, startIndex, out indexAfter);
        }

        /// <summary>
        /// Finds tokenBefore at or after startIndex, then the first tokenAfter behind it, both
        /// case-insensitive, and returns the text between; for "a[bc]d" with [ and ] it returns
        /// "bc" and indexAfter 5, ready to pass back as startIndex.
        /// </summary>
        public static string FindBetween(string tokenBefore, string tokenAfter, string data, int startIndex, out int indexAfter)
        {
            indexAfter = startIndex;
            // Empty data or a start past the end gives null; a negative start is treated as 0,
            // though indexAfter keeps the caller's value when nothing is found.
            if (string.IsNullOrEmpty(data) || startIndex > data.Length) return null;
            if (startIndex < 0) startIndex = 0;
            int pos = data.IndexOf(tokenBefore, startIndex, StringComparison.CurrentCultureIgnoreCase);
            if (pos != -1)
            {
                int posEnd = data.IndexOf(tokenAfter, pos + tokenBefore.Length, StringComparison.CurrentCultureIgnoreCase);
                if (posEnd != -1)
                {
                    indexAfter = posEnd + tokenAfter.Length;
                    return data.Substring(pos + tokenBefore.Length, posEnd - pos - tokenBefore.Length);
                }
            }
            return null;
        }

        public static int FindNumberAfter(string search, string text, int iPosStart = 0)
        {
            int dummy = 0;
            return FindNumberAfter(search, text, iPosStart, out dummy);
        }

        /// <summary>
        /// After the first case-insensitive match of search at or after iPosStart, returns the
        /// first integer, including a minus directly before its digits; the result is 0 for null
        /// text, a start past the end, no match or no digits. iNumberPosition is where the number
        /// begins, or -1.
        /// </summary>
        public static int FindNumberAfter(string search, string text, int iPosStart, out int iNumberPosition)
        {
            iNumberPosition = -1;
            if (text == null || iPosStart >= text.Length) return 0;
            // A null or empty search scans from index 0 rather than iPosStart.
            int iPos = string.IsNullOrEmpty(search) ? 0 : text.IndexOf(search, iPosStart, StringComparison.CurrentCultureIgnoreCase);
            if (iPos != -1)
            {
                int iEndNumber = -1;
                for (int i = iPos + (search ?? string.Empty).Length; i < text.Length; i++)
                {
                    // A minus counts only before any digit and only when a digit follows it; a
                    // minus after digits ends the number.
                    if (iNumberPosition == -1 && text[i] == '-' && text.Length > i + 1 && char.IsNumber(text, i + 1))
                    {
                        iNumberPosition = i;
                        continue;
                    }
                    if (char.IsNumber(text, i))
                    {
                        if (iNumberPosition == -1)
                        {
                            iNumberPosition = i;
                            iEndNumber = i;
                        }
                        else
                        {
                            iEndNumber = i;
                        }
                    }
                    else if (iNumberPosition != -1)
                    {
                        // "Qty: -12 pcs" with "qty:" finds the minus at 5, digits at 6 and 7,
                        // stops at the space and parses "-12".
                        return Util.StrToInt(text.Substring(iNumberPosition, iEndNumber + 1 - iNumberPosition), 0);
                    }
                }
            }

            if (iNumberPosition != -1)
            {
                return Util.StrToInt(text.Substring(iNumberPosition), 0);
            }
            return 0;
        }

        public static void AddDictionnary(Dictionary<char, ReportForOneStore.Taxes> dic, Dictionary<char, ReportForOneStore.Taxes> dicToAdd)
        {
            // A null dicToAdd adds nothing; matching keys combine with Taxes' + operator, other
            // keys are added.
            if (dicToAdd == null) return;
            foreach (var kvp in dicToAdd)
            {
                char key = kvp.Key;
                ReportForOneStore.Taxes val = kvp.Value;
                ReportForOneStore.Taxes existing;
                if (dic.TryGetValue(key, out existing))
                {
                    dic[key] = existing + val;
                }
                else
                {
                    dic.Add(key, val);
                }
            }
        }

        public static void AddDictionnary(Dictionary<int, int> dic, Dictionary<int, int> dicToAdd)
        {
            if (dicToAdd == null) return;
            foreach (var kvp in dicToAdd)
            {
                Util.AddToDictionary(dic, kvp.Key, kvp.Value);
            }
        }

        public static decimal DictionnaryValue(Dictionary<string, decimal> dic, string key)
        {
            // Dictionary keys cannot be null, so a null key is looked up as the empty string; a
            // missing key reads as 0.
            if (key == null) key = string.Empty;
            decimal val;
            if (dic.TryGetValue(key, out val)) return val;
            return 0;
        }

        public static void AddDictionnary(Dictionary<string, List<float>> dic, Dictionary<string, List<float>> dicToAdd)
        {
            foreach (var kvp in dicToAdd)
            {
                AddToDictionaryEntry(dic, kvp.Key, kvp.Value);
            }
        }

        public static void AddToDictionaryEntry<T>(Dictionary<string, List<T>> dic, string key, List<T> values)
        {
            // Null or empty lists are skipped, so no empty entry is created, and a null key is
            // stored as the empty string.
            if (values == null || values.Count == 0) return;
            if (key == null) key = string.Empty;
            List<T> existing;
            if (dic.TryGetValue(key, out existing))
            {
                // An existing list is extended in place; a new key gets a copy, so later edits to
                // values do not reach dic.
                existing.AddRange(values);
            }
            else
            {
                dic.Add(key, new List<T>(values));
            }
        }

        public static void AddDictionnary(Dictionary<string, List<int>> dic, Dictionary<string, List<int>> dicToAdd)
        {
            foreach (var kvp in dicToAdd)
            {
                AddToDictionaryEntry(dic, kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// With matching parameter types C# prefers this non-generic overload over the generic one,
        /// so List&lt;int&gt; calls land here; it behaves the same.
        /// </summary>
        public static void AddToDictionaryEntry(Dictionary<string, List<int>> dic, string key, List<int> values)
        {
            if (values == null || values.Count == 0) return;
            if (key == null) key = string.Empty;
            List<int> existing;
            if (dic.TryGetValue(key, out existing))
            {
                existing.AddRange(values);
            }
            else
            {
                dic.Add(key, new List<int>(values));
            }
        }

        public static bool RandomBool()
        {
            Random rnd = new Random();
            return rnd.NextDouble() < 0.5d;
        }

        public static void AddToList<T>(this Dictionary<string, List<T>> lookup, string key, T value)
        {
            List<T> list;
            if (!lookup.TryGetValue(key, out list))
            {
                list = new List<T>();
                lookup[key] = list;
            }
            list.Add(value);
        }

        public static string TextToHtml(string inputPlainText)
        {
            if (string.IsNullOrWhiteSpace(inputPlainText) || inputPlainText == null){
                return string.Empty;
            }
                
            // Input with no < is treated as plain text: it is encoded, passed to Util.FormatUrls,
            // lone \n widened to \r\n, then each Environment.NewLine becomes <br />, so "a\nb"
            // gives "a<br />b" where NewLine is \r\n.
            if (!inputPlainText.Contains("<"))
            {
                inputPlainText = System.Net.WebUtility.HtmlEncode(inputPlainText);
                inputPlainText = Util.FormatUrls(inputPlainText);
                return System.Text.RegularExpressions.Regex.Replace(inputPlainText, @"(?<!\r)\n", "\r\n").Replace(System.Environment.NewLine, "<br />");
            }

            // Any < sends the input down the HTML path: it is parsed and written back by
            // HtmlAgilityPack, with no encoding or line-break conversion.
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(inputPlainText);

            var sb = new System.Text.StringBuilder();
            var sw = new System.IO.StringWriter(sb);
            doc.OptionCheckSyntax = true;
            doc.OptionFixNestedTags = true;

            doc.Save(sw);
            return sb.ToString();
        }
    }


    public static class VideoExt
    {
        public static string ToHtml(this Video video)
        {
            // Picks an embed iframe by video type; unknown types give null. TikTok, YouTube and
            // Vimeo put GetVideoIdentifier into the src path unencoded, while Facebook URL-encodes
            // the whole video.Url into the href query value.
            switch (video.GetVideoType())
            {
                case Pos.Shared.Rpc.Video.VideoType.Tiktok:
                    return "<iframe width=\"100%\" height=\"600px\"  src=\"//www.tiktok.com/embed/v2/" + video.GetVideoIdentifier() + "\"  title=\"TikTok video player\"  frameborder=\"0\"  allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\"  allowfullscreen=\"allowfullscreen\"></iframe><br><br>";

                case Pos.Shared.Rpc.Video.VideoType.YouTube:
                    return "<iframe width=\"100%\" height=\"300px\"  src=\"//www.youtube.com/embed/" + video.GetVideoIdentifier() + "\"  title=\"YouTube video player\"  frameborder=\"0\"  allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture\"  allowfullscreen=\"allowfullscreen\"></iframe><br><br>";

                case Pos.Shared.Rpc.Video.VideoType.Vimeo:
                    return "<iframe class=video src=\"//player.vimeo.com/video/" + video.GetVideoIdentifier() + "?title=0&amp;byline=0&amp;portrait=0\" frameborder=0 allowfullscreen></iframe>";
                case Pos.Shared.Rpc.Video.VideoType.Facebook:
                    return "<iframe src=\"https://www.facebook.com/plugins/video.php?height=476&href=" + System.Web.HttpUtility.UrlEncode(video.Url) + "&show_text=false&width=476&t=0\" width=\"476\" height=\"476\" style=\"border:none;overflow:hidden\" scrolling=\"no\" frameborder=\"0\" allowfullscreen=\"true\" allow=\"autoplay; clipboard-write; encrypted-media; picture-in-picture; web-share\" allowFullScreen=\"true\"></iframe>";

                default:
                    return null;
            }
        }
    }
}
