using Pos.Shared;

namespace Oblelor.Modules.MailChimp {
    /// <summary>
    /// Each property reads or writes the shared settings store directly, so any change applies at
    /// once.
    /// </summary>
    public class MailChimpSetting {
        public const string MailChimpApiKeyTag = "_MailChimpApiKey";
        public const string MailChimpListTag = "_MailChimpList";
        readonly ISettings _settings;

        public MailChimpSetting(ISettings settings) {
            _settings = settings;
        }

        public string MailChimpApiKey {
            get => _settings.Get<string>(MailChimpApiKeyTag);
            set => _settings.Update(MailChimpApiKeyTag, value);
        }

        public string MailChimpList {
            get => _settings.Get<string>(MailChimpListTag);
            set => _settings.Update(MailChimpListTag, value);
        }

        /// <summary>
        /// MailChimp counts as enabled only when an API key is set. The list id is not checked
        /// here.
        /// </summary>
        public bool IsMailChimpEnabled => !string.IsNullOrWhiteSpace(MailChimpApiKey);
    }
}
