namespace Oblelor.Modules.MenotteReporting
{
    /// <summary>
    /// Stored under the settings key "_Menotte"; OnChanged triggers a reschedule in the module.
    /// </summary>
    public class MenotteReportingSettings : SettingsWithUpdatesAndSave<MenotteReportingSettings>
    {
        public const string SettingsKey = "_Menotte";
        public MenotteReportingSettings() : this(null) {}
        public MenotteReportingSettings(ISettings settings) : base(settings, SettingsKey) { }

        /// <summary>
        /// By default on staging this module must not run
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// DateTime.MinValue until the first run, which makes the module run at once.
        /// </summary>
        public System.DateTime LastRun { get; set; }

        /// <summary>
        /// Default connection used when nothing has been saved; the folder is combined with each
        /// file name.
        /// </summary>
        public Oblelor.IO.FtpParameters Ftp { get; set; } = new Oblelor.IO.FtpParameters
        {
            FtpServer = "ftp.retailer.example",
            FtpFolder = "Menottes",
            FtpUsername = "upload@retailer.example",
            FtpPassword = "<FTP_PASSWORD>"
        };
    }    
}
