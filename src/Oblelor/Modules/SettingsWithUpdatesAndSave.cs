using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Modules
{
    /// <summary>
    /// Settings of a module kept as one JSON value under a key of the settings table. The object
    /// is read from that value when built, saved back with Save, and read again (raising
    /// OnChanged) whenever the value of its key changes.
    /// </summary>
    public abstract class SettingsWithUpdatesAndSave<T> where T : SettingsWithUpdatesAndSave<T>
    {
        private static readonly List<WeakReference<SettingsWithUpdatesAndSave<T>>> Instances = new List<WeakReference<SettingsWithUpdatesAndSave<T>>>();
        private static bool _isSubscribed;

        // Nested objects are filled in place, so a part that holds one (the Menotte uploader holds
        // its FTP parameters) sees the values read again.
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Reuse
        };

        private readonly ISettings _settings;
        private readonly string _settingKey;

        public event Action OnChanged;

        /// <summary>
        /// Without settings (deserialization), nothing is read and Save does nothing.
        /// </summary>
        protected SettingsWithUpdatesAndSave(ISettings settings, string settingKey)
        {
            _settings = settings;
            _settingKey = settingKey;
            if (_settings == null) return;

            Load();
            lock (Instances)
            {
                Instances.RemoveAll(w => !w.TryGetTarget(out _));
                Instances.Add(new WeakReference<SettingsWithUpdatesAndSave<T>>(this));
                if (!_isSubscribed)
                {
                    SettingsBase.OnKeyUpdated += SettingsKeyUpdated;
                    _isSubscribed = true;
                }
            }
        }

        /// <summary>
        /// Writes the object as JSON under its key.
        /// </summary>
        public void Save()
        {
            if (_settings == null) return;
            _settings.Update(_settingKey, JsonConvert.SerializeObject(this));
        }

        private void Load()
        {
            var json = _settings.Get(_settingKey);
            if (!string.IsNullOrWhiteSpace(json))
                JsonConvert.PopulateObject(json, this, JsonSettings);
        }

        private static void SettingsKeyUpdated(SettingsBase settings, string key)
        {
            var toReload = new List<SettingsWithUpdatesAndSave<T>>();
            lock (Instances)
            {
                foreach (var weak in Instances)
                {
                    if (weak.TryGetTarget(out var instance)
                        && string.Equals(instance._settingKey, key, StringComparison.OrdinalIgnoreCase)
                        && ReferenceEquals(instance._settings, settings))
                        toReload.Add(instance);
                }
            }
            foreach (var instance in toReload)
            {
                instance.Load();
                instance.OnChanged?.Invoke();
            }
        }
    }
}
