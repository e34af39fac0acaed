using Pos.Shared;
using System;

namespace Oblelor.Modules.Favicon {
    public class FaviconSetting : SettingsWithUpdatesAndSave<FaviconSetting> {
        public const string SettingKey = "_Favicon";
        public const int DefaultImageSize = 100;

        public bool IsEnable { get; set; }
        public int ImageSize { get; set; }
        public string TitleColor { get; set; }
        public string ThemeColor { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// 0 means no size was saved, so the default of 100 is used. That default yields 16, 32 and
        /// 48 but not 192.
        /// </summary>
        public int GetSize() {
            if (ImageSize == 0) return DefaultImageSize;
            return ImageSize;
        }

        public FaviconSetting(ISettings settings) : base(settings, SettingKey) {
        }
    }
}
