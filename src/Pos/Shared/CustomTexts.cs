using Oblelor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Pos.Shared
{
    /// <summary>
    /// Display texts per code, stored as JSON in one of three settings chosen by the online-only
    /// and private flags.
    /// </summary>
    public class CustomTexts
    {
        public Dictionary<string, Bilingual> Entries;

		/// <summary>
		/// A null or blank code, or no entries yet, gives an empty Bilingual; an unknown code gives
		/// null.
		/// </summary>
		public Bilingual Get(string code)
		{
			if (Entries == null)
				return new Bilingual();
			if (String.IsNullOrWhiteSpace(code))
				return new Bilingual();
			Bilingual result;
			Entries.TryGetValue(code, out result);
			return result;
		}

		/// <summary>
		/// Adding an empty text removes the code instead of storing it.
		/// </summary>
		public void Add(string code, Bilingual texts)
		{
			if (this.Entries == null)
				this.Entries = new Dictionary<string, Bilingual>();
			if (texts.IsEmpty)
				Remove(code);
			else
				Entries[code] = texts;
		}

		public void Remove(string code)
		{
			if (Entries != null)
				Entries.Remove(code);
		}

		public bool IsOnlineOnly { get; set; }
		public bool P { get; set; }

		static string GetSettingName(bool onlineOnly, bool isPrivate)
		{
			if (isPrivate)
				return "_CustomTextsP";
			return onlineOnly ? "_CustomTextsServer" : "CustomTexts";
		}

		/// <summary>
		/// An absent or blank setting gives a fresh empty instance. The flags are set after
		/// loading, so saving writes back to the same setting.
		/// </summary>
		public static CustomTexts LoadFromSetting(bool onlineOnly = false, bool isPrivate = false)
		{
			var str = Settings.Current.Get(GetSettingName(onlineOnly, isPrivate), (string)null);
			CustomTexts m = null;
			if (!String.IsNullOrWhiteSpace(str))
			{
				m = JsonConvert.DeserializeObject<CustomTexts>(str);
				if (m != null)
				{
					m.IsOnlineOnly = onlineOnly;
					if(isPrivate)
						m.P = true;
				}
			}

			return m ?? new CustomTexts() { IsOnlineOnly = onlineOnly, P = isPrivate };
		}

		/// <summary>
		/// The translation cache is flushed so new texts show without a restart.
		/// </summary>
		public void SaveToSetting()
		{
			Settings.Current.Update(GetSettingName(IsOnlineOnly, P), JsonConvert.SerializeObject(this));
			Translation.FlushCache();
		}
	}
}
