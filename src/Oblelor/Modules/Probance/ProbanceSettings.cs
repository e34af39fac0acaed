using System;
using Newtonsoft.Json;
using Pos.Shared;
using Renci.SshNet;

namespace Oblelor.Modules.Probance {
    /// <summary>
    /// Settings stored under the "_Probance" key. The separator is a constant and is never saved;
    /// the SFTP port is 22 unless set.
    /// </summary>
    public class ProbanceSettings : SettingsWithUpdatesAndSave<ProbanceSettings> {
        public const char Separator = ';';
        public const string SettingKey = "_Probance";
        public ProbanceSettings() : this(null) {
        }
        public string SftpHost { get; set; } = "data.probance.ca";
        public int Port { get; set; } = 22;

        public int TimeoutConnect = 1;
        /// <summary>
        /// Lang defaults to the culture that is current when the object is built, so it can be
        /// overridden by a saved value.
        /// </summary>
        public ProbanceSettings(ISettings settings) : base(settings, SettingKey) {
            Lang = Culture.Lang;
        }

        public bool Enable { get; set; }
        public bool Log { get; set; }
        public string Lang { get; set; }
        public string Username { get; set; }
        public string Pass { get; set; }
        /// <summary>
        /// A value of 0 is assumed to mean that no attribute was chosen for that column.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributProduct1 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributProduct2 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributProduct3 { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributArticle1 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributArticle2 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributArticle3 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributArticle4 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int IdAttributArticle5 { get; set; }

        public bool SaveInFiles;
        /// <summary>
        /// When true, every product that can be exported is included, not only those marked
        /// ToBeExported.
        /// </summary>
        public bool ExportAllProducts { get; set; }
        public DateTime LastExport { get; set; }
        public DateTime LastExportHourly { get; set; }
    }
}
