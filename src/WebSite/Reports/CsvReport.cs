using System.Web.UI.WebControls;

namespace WebSite.Reports {
    public class CsvReport: ReportBase{
        public override string FileExtention { get { return "csv"; } }

        CsvWriter _csvWriter;
        public CsvReport(string folder, string name) : base(folder, name) { }

        /// <summary>
        /// Disposing the writer is what finishes the file; Save and Dispose do the same thing.
        /// </summary>
        public void Save() {
            _csvWriter?.Dispose();
        }

        public void Write(params string[] elements) {
            if (_csvWriter == null) {
                // The writer is created on the first Write, so a report with no rows writes no
                // file.
                _csvWriter = new CsvWriter(LocalFolder);
            }
            _csvWriter.WriteRecords(elements);
        }

        public void Dispose() {
            _csvWriter?.Dispose();
        }
    }
}
