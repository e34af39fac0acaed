using Oblelor;
using Oblelor.Admin.Models;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI;

namespace Pos.Shared {
	/// <summary>
	/// French and English texts keyed by code; one shared instance lives in the ASP.NET cache.
	/// </summary>
	public class Translation {
        private readonly Dictionary<string, string> _fr = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _en = new Dictionary<string, string>();

        [Flags]
		public enum Format {
			None = 0,
			CapitalizedFirstLetter = 1,
			AddComma = 2,
			LowerCase = 4,
		}

		public const string Fr = "fr"; // French
        public const string En = "en"; // English
		public const string ThreeDots = "...";

		private const string CacheTranslationKey = "CacheTranslation";

		public IEnumerable<String> Keys { get { return _fr.Keys; } }

		/// <summary>
		/// The first line is a header and is skipped; rows are tab separated with code, French,
		/// English, and rows with fewer than three fields or a blank code are ignored.
		/// </summary>
		private void Init(TextReader reader) {
			reader.ReadLine();
			for(;;) {
				var line = reader.ReadLine();
				if(line == null) break;
				var fields = line.Split("\t".ToCharArray());
				if(fields.Length >= 3) {
					var code = fields[0].Trim('"');
					if (string.IsNullOrWhiteSpace(code)) continue;
					AddText(code, CleanString(fields[1]), CleanString(fields[2]));
				}
			}
		}

		/// <summary>
		/// Later entries overwrite earlier ones, so load order decides which text wins; a null side
		/// keeps the prior text for that language.
		/// </summary>
		public void AddText(string code, string fr, string en) {
			if (string.IsNullOrWhiteSpace(code)) return;
			if(fr != null) _fr[code] = fr; // Add overwrite
			if(en != null) _en[code] = en;
		}

		private static string CleanString(string input) {
			// Undoes CSV quoting: outer quotes dropped, doubled quotes collapsed, and a literal
			// backslash-n becomes a newline.
			return input.Trim('"').Replace("\"\"", "\"").Replace("\\n", "\n");
		}

		public static string GetText(string tag, bool french, string defaultValueIfNotFound) {
			if (string.IsNullOrWhiteSpace(tag)) return string.Empty;
			// CartShipping is served by the Shipping text.
			if (tag == "CartShipping") tag = "Shipping";
			return Current.GetT(tag, french, defaultValueIfNotFound);
		}

		/// <summary>
		/// A suffix after '|' is appended in parentheses, e.g. "Qty|max" gives "Quantity (max)"; a
		/// trailing "..." is stripped for lookup and added back.
		/// </summary>
		public string GetT(string tag, bool french, string defaultValueIfNotFound = null) {
			var i = tag.IndexOf('|');
			string extra = null;
			if (i != -1) {
				extra = tag.Substring(i + 1);
				tag = tag.Substring(0, i);
			} else if (tag.EndsWith(ThreeDots)) {
				extra = ThreeDots;
                // TrimEnd removes every trailing dot, not only the three.
                tag = tag.TrimEnd('.');					
            }
			string text;
			if(french) _fr.TryGetValue(tag, out text);
			else _en.TryGetValue(tag, out text);
			// Without a default, a missing tag is logged and the tag itself is returned so the
			// page still shows something.
			if(text == null) {
				if(defaultValueIfNotFound != null) text = defaultValueIfNotFound;
				else {
					Console.WriteLine(" * Missing tag: " + tag);
					ExceptionLog.Log("Translation tag missing: {tag}", new Exception("GetT"), tag);
					text = tag;
				}
			}
			if(extra != null) {
				if (extra == ThreeDots) text += ThreeDots;
				else text += " (" + extra + ")";
			}
			return text;
		}

		public static string GetText(Exception exception) {
			if (exception is OblelorErrorException oblelorException)
				return GetText(oblelorException);

			return exception.Message;
		}

        public static string GetText(OblelorErrorException exception) {
            if (exception.ErrorMessageCode == null)
                return exception.Message;
			var args = new List<object>();
            foreach (System.Collections.DictionaryEntry data in exception.Data)
                args.Add(data.Value.ToString());
            // Exception Data values fill the placeholders in enumeration order of the dictionary.
            return string.Format(GetText(exception.ErrorMessageCode), args.ToArray());
        }

        public static string GetText(object tag) {
            if (tag == null) return string.Empty;
            return GetText(tag.ToString(), null);
        }

        public static string GetText(string tag, string defaultValue = null) {
            if(string.IsNullOrEmpty(tag)) return defaultValue ?? string.Empty;
            // A one-character tag is returned unchanged and never looked up.
            if(tag.Length == 1) return tag; // Assume then it's not a tag but the text itself, normally just a single character
            tag = tag.Trim();
            if(!IsFrench) return GetText(tag, false, defaultValue);
            return GetText(tag, true, defaultValue);
        }

        public static string GetText(string tag, Format format) {
			var text = GetText(tag, null);
			if(string.IsNullOrWhiteSpace(text)) return text;
			// Flags apply in order, so LowerCase undoes CapitalizedFirstLetter when both are set.
			if(format.HasFlag(Format.CapitalizedFirstLetter)) text = char.ToUpper(text.First()) + text.Substring(1);
            if(format.HasFlag(Format.AddComma)) text += ": ";
            if(format.HasFlag(Format.LowerCase)) text = text.ToLower();
			return text;
		}

        public static bool IsFrench => Oblelor.Culture.IsFrench;

		public static string LangInverted {
			get {
				if(IsFrench) return En;
				return Fr;
			}
		}

		public static IEnumerable<string> Langs {
			get {
				if(Settings.Current.Bilingual) return new[] { Fr, En };
				return new[] { Fr };
			}
		}

		public static bool IsEnglish(string lang) {
		    if (lang == null) return false;
			return lang.Equals(En, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Null Fr or En values leave the existing text for that language in place.
		/// </summary>
		private void AddCustomTexts(CustomTexts customTexts) {
			if (customTexts?.Entries == null) return;
			foreach (var kv in customTexts.Entries) {
				if (kv.Value.Fr != null) _fr[kv.Key] = kv.Value.Fr;
				if (kv.Value.En != null) _en[kv.Key] = kv.Value.En;
			}
		}

		public static bool IsLangSupport(string iso) {
			return string.Equals(Fr, iso, StringComparison.CurrentCultureIgnoreCase) || string.Equals(En, iso, StringComparison.CurrentCultureIgnoreCase);
		}

		public static string ToString(DateTime date, string lang = null) {
			if(DateTime.MinValue == date) return null;
			if(lang == null) lang = Lang;
			var fmt = $"{lang}-CA";
			// Culture is built as "<lang>-CA", so lang must be a code that forms a valid culture
			// name; MinValue yields null.
			return date.ToString(@"d MMM yyyy", new CultureInfo(fmt));
		}

		/// <summary>
		/// Dictionary first, then both custom text sets, so custom texts override dictionary
		/// entries.
		/// </summary>
		private void Load() {
			var dic = TranslationDictionnary.Load();
			if (dic.Entries == null) dic.Entries = new List<TranslationDictionnary.Entry>();
			foreach(var entry in dic.Entries) {
				AddText(entry.Code, entry.Text.Fr, entry.Text.En);
			}
			AddCustomTexts(CustomTexts.LoadFromSetting());
			AddCustomTexts(CustomTexts.LoadFromSetting(true));
        }

		public void LoadCsv(string file) {
			using(var f = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using(var sr = new StreamReader(f)) {
				Init(sr);
			}
		}

		public static string Lang {
			get { return Oblelor.Culture.Lang; }
			set { Oblelor.Culture.Lang = value; }
		}

		public static Translation Current {
			get {
				// Locking on the interned key string serializes building so only one instance is
				// loaded at a time.
				lock(CacheTranslationKey) {
					var t = GetFromCaching;
					if(t == null) {
						t = new Translation();
						t.Load();
						// Cached only when the dictionary file exists; the file dependency evicts
						// the entry when it changes, otherwise every access rebuilds.
						if(File.Exists(TranslationDictionnary.FilePath)) {
							HttpRuntime.Cache.Add(CacheTranslationKey, t, new CacheDependency(new[] { TranslationDictionnary.FilePath }),
								Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
						}
					}
					return t;
				}
			}
		}

		public static Translation GetFromCaching => HttpRuntime.Cache[CacheTranslationKey] as Translation;

        public static void FlushCache() {
			HttpRuntime.Cache.Remove(CacheTranslationKey);
		}

		public int Count => _fr.Count;

        private const string ItemTag = "_Text";

		public static void AddToPageHtml(Page page, string textCode) {
			var dest = GetText(textCode, null);
			if(dest == null) return;
			AddTextToPage(page, textCode, UtilWeb.TextToHtml(dest));
		}

        public static void AddMultipleToPage(Page page, params string[] listOfCode)
        {
            foreach (var code in listOfCode)
                AddToPage(page, code);
        }

        public static void AddToPage(Page page, string textCode, params object[] args) {
			var dest = GetText(textCode, null);
			if(dest == null) return;
			var formatted = dest;
			if(args.Length > 0) {
				try {
					// A format string that does not match args keeps the unformatted text.
					formatted = string.Format(dest, args);
				} catch(Exception) {
				}
			}
			AddTextToPage(page, textCode, formatted);
		}

		public static void AddTextToPage(Page page, string textCode, string formatted) {
			// Texts are collected per request in page.Items and emitted once by Render.
			var set = (Dictionary<string, string>)page.Items[ItemTag];
			if(set == null) page.Items[ItemTag] = set = new Dictionary<string, string>();
			set[textCode] = formatted;
		}

		/// <summary>
		/// Admin custom texts are applied last and overwrite page texts with the same key; null is
		/// returned when nothing was collected.
		/// </summary>
		public static string Render(Page page) {
			var set = (Dictionary<string, string>)page.Items[ItemTag];

				var customTextsAdmin = CustomTexts.LoadFromSetting(true, true);
				if (customTextsAdmin?.Entries != null) {
					set = set ?? new Dictionary<string, string>();
					foreach (var entry in customTextsAdmin.Entries) {
						set[entry.Key] = entry.Value.Text;
					}
				}

			if (set == null) return null;
			return page.RegisterJavascriptVariable(ItemTag, set);
		}

        public Bilingual GetEntry(string code) {
            // An empty dictionary gives an empty Bilingual rather than nulls per language.
            if(_fr.Count == 0) return new Bilingual();
            return new Bilingual(_fr.GetValueOrDefault(code), _en.GetValueOrDefault(code));
          }
        }
}
