using System.Text;

namespace Oblelor.Modules.MenotteReporting {
    public static class ExportCommon
    {
        public const char Separator = ';';

        /// <summary>
        /// Windows-1252 is used for this export, so characters outside it cannot be written as
        /// themselves.
        /// </summary>
        public static Encoding Encoding { get {
            return Encoding.GetEncoding(1252);
        } }
    }
}
