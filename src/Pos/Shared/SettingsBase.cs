using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Pos.Shared
{
    /// <summary>
    /// Settings kept in memory as key/value strings (keys compared without case, as in the
    /// settings table). Subclasses load and persist them.
    /// </summary>
    public abstract class SettingsBase
    {
        public Dictionary<string, string> KeyValues { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The stored value, or the default when the key is missing. A non-null default is kept
        /// in memory for the key, so that later reads of the key see it.
        /// </summary>
        public string Get(string key, string defaultValue = null)
        {
            lock (KeyValues)
            {
                if (KeyValues.TryGetValue(key, out var value) && value != null)
                    return value;
                if (defaultValue != null)
                    KeyValues[key] = defaultValue;
                return defaultValue;
            }
        }

        /// <summary>
        /// The stored value converted to T (JSON for other than simple types), or the default
        /// when the key is missing or empty.
        /// </summary>
        public T Get<T>(string key, T defaultValue = default(T))
        {
            var value = Get(key);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
                return (T)(object)value;
            if (type.IsEnum)
                return (T)Enum.Parse(type, value, true);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject<T>(value);
        }

        public bool GetBool(string key, bool defaultValue = false)
        {
            return Util.StrToBool(Get(key), defaultValue);
        }

        public bool GetAsBool(string key)
        {
            return Util.StrToBool(Get(key));
        }

        public int GetAsInt(string key)
        {
            return Util.StrToInt(Get(key));
        }

        /// <summary>
        /// The path made absolute on the public site address (UrlCanonical, else WebSite). An
        /// absolute URL is returned as it is.
        /// </summary>
        public string GetFullUrl(string path)
        {
            if (path != null && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return path;
            var site = Get("UrlCanonical");
            if (string.IsNullOrWhiteSpace(site))
                site = Get("WebSite");
            return (site ?? string.Empty).TrimEnd('/') + "/" + (path ?? string.Empty).TrimStart('/');
        }

        /// <summary>
        /// Raised after a value was set through Update, with the settings and the key.
        /// </summary>
        public static event Action<SettingsBase, string> OnKeyUpdated;

        /// <summary>
        /// Sets the value in memory only.
        /// </summary>
        public void Update(string key, string value)
        {
            lock (KeyValues)
            {
                KeyValues[key] = value;
            }
            OnKeyUpdated?.Invoke(this, key);
        }
    }
}
