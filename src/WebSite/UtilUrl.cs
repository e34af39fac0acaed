using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace WebSite {
    public static class UtilUrl {
        public static void RemoveDefaultPageAndPort(this UriBuilder uri) {
            uri.Path = uri.Path.Replace("/default.aspx", "");
            if (uri.Uri.IsDefaultPort) {
                uri.Port = -1;
            }
        }

        public static bool Equals(string urlA, string urlB) {
            return string.Equals(urlA, urlB, StringComparison.CurrentCultureIgnoreCase) ||
                   string.Equals(urlA, HttpUtility.UrlDecode(urlB), StringComparison.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Defined value for Query string key. If key already exists, it will be updated with new value.
        /// </summary>
        /// <param name="url">The base url</param>
        /// <param name="key">The key we want to add our update</param>
        /// <param name="value">The value we want to set for query string key</param>
        /// <param name="returnFullUrl">If set to false only query string with path is returned</param>
        /// <returns>url with updated or additioned query string</returns>
        public static string AppendQueryString(string url, string key, string value, bool returnFullUrl = false) {
            return AppendQueryString(UrlToUri(url), key, value, returnFullUrl);
        }

        /// <summary>
        /// When a key repeats, the last value is kept; each pair is split on its first '=' and
        /// the key and value are decoded separately.
        /// </summary>
        static Dictionary<string, string> ParseQueryString(string url) {
            return url.Substring(url.IndexOf('?') + 1)
                      .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(pair => {
                           var split = pair.Split(new[] { '=' }, 2);
                           return new KeyValuePair<string, string>(HttpUtility.UrlDecode(split[0]), split.Length > 1 ? HttpUtility.UrlDecode(split[1]) : null);
                       })
                      .GroupBy(kvp => kvp.Key)
                      .ToDictionary(g => g.Key, g => g.Last().Value);
        }

        static string ToQueryString(Dictionary<string, string> dic) {
            var builder = new StringBuilder();
            foreach(var kvp in dic) {
                if (builder.Length > 0) {
                    builder.Append("&");
                }

                builder.Append(HttpUtility.UrlEncode(kvp.Key));
                // A key with no value, or a blank one, is written as a bare key.
                if (!string.IsNullOrWhiteSpace(kvp.Value)) {
                    builder.Append("=" + HttpUtility.UrlEncode(kvp.Value));
                }
            }
            return builder.ToString();
        }

        public static string AppendQueryString(Uri uri, string key, string value, bool returnFullUrl = false) {
            // The query is split into pairs before each part is decoded, so an encoded '&' or '='
            // inside a value stays part of that value.
            var queryDictionary = ParseQueryString(uri.Query);
            // A null value removes the key; any other value adds it or replaces it.
            if (value == null) {
                queryDictionary.Remove(key);
            }
            else {
                queryDictionary[key] = value;
            }

            var uriBuilder = new UriBuilder(uri) { Query = ToQueryString(queryDictionary) };
            if (!returnFullUrl) {
                return uriBuilder.Uri.PathAndQuery;
            }

            return uriBuilder.Uri.ToString();
        }

        public static string RemoveQueryString(string url, string key) {
            return AppendQueryString(url, key, null);
        }

        public static string RemoveQueryString(Uri uri, string key) {
            return AppendQueryString(uri, key, null);
        }

        public static string Get(string url, string key) {
            return Get(UrlToUri(url), key);
        }

        public static string Get(Uri uri, string key) {
            var nvc = HttpUtility.ParseQueryString(uri.Query);
            return nvc.Get(key);
        }


        public static string ToAbsoluteUrl(this string relativeUrl) {
            if (string.IsNullOrEmpty(relativeUrl)) {
                return relativeUrl;
            }

            if (HttpContext.Current == null) {
                return relativeUrl;
            }

            if (relativeUrl.StartsWith("/")) {
                relativeUrl = relativeUrl.Insert(0, "~");
            }

            if (!relativeUrl.StartsWith("~/")) {
                relativeUrl = relativeUrl.Insert(0, "~/");
            }

            var    url  = HttpContext.Current.Request.Url;
            // Only port 80 is left out, so an https URL on 443 keeps ":443".
            string port = url.Port != 80 ? (":" + url.Port) : String.Empty;

            return url.Scheme + "://" + url.Host + port + VirtualPathUtility.ToAbsolute(relativeUrl);
        }

        /// <summary>
        /// Relative URLs are resolved against the current request only when no WebSite setting is
        /// configured; otherwise against that setting.
        /// </summary>
        private static Uri UrlToUri(string url) {
            Uri theUri;
            if (HttpContext.Current != null && string.IsNullOrWhiteSpace(Pos.Shared.Settings.Current.WebSite)) {
                theUri = new Uri(HttpContext.Current.Request.Url, url);
            } else {
                theUri = new Uri(new Uri(Pos.Shared.Settings.Current.WebSite), url);
            }
            return theUri;
        }

        public static string UrlWithDomain(string relativePath) {
            return UrlToUri(relativePath).ToString();
        }
    }
}
