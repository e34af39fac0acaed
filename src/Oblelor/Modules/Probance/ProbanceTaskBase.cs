using Oblelor.IO;
using Pos.Shared;
using System.Collections.Generic;
using System.IO;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Shared upload and export steps for the daily and hourly tasks.
    /// </summary>
    public abstract class ProbanceTaskBase
    {
        protected readonly IDatabase _db;
        protected readonly ProbanceSettings _settings;
        protected readonly IUploadStream _uploadStream;
        public ILogDebug LogDebug;

        public abstract string TaskName { get; }

        protected ProbanceTaskBase(IDatabase db, ProbanceSettings settings, IUploadStream uploadStream)
        {
            _db = db;
            _settings = settings;
            _uploadStream = uploadStream;
        }

        protected string UploadStream(MemoryStream stream, string filename)
        {
            // Streams are handed over just after writing, so the position is reset to the start
            // before reading.
            stream.Seek(0, SeekOrigin.Begin);
            Log($"Uploading stream {filename} of {stream.Length} length");
            _uploadStream.Upload(stream, filename);

            // For debug, to help test by creating a copy of file in the directory "files" of the POS
            if (_settings.SaveInFiles)
            {
                // Rewound again because the upload has consumed the stream.
                stream.Seek(0, SeekOrigin.Begin);
                // Overwrites any file of the same name under the path given by Util.GetFullPath.
                using (var fileStream = new FileStream(Util.GetFullPath(filename), FileMode.Create))
                {
                    stream.WriteTo(fileStream);
                }
            }
            return filename;
        }

        protected MemoryStream ExportCarts(List<InternetOrder> carts)
        {
            var stream = new MemoryStream();
            var export = new ProbanceExportCart(_db, carts, _settings);
            export.GenerateFile(stream);
            return stream;
        }

        protected MemoryStream ExportTransactions(List<Transaction> transactions)
        {
            var stream = new MemoryStream();
            var export = new ProbanceExportTransactions(_db, transactions, _settings);
            export.GenerateFile(stream);
            return stream;
        }

        protected void Log(string msg)
        {
            // Falls back to a file log named after the task when no debug logger is set.
            var log = LogDebug ?? new LogToFile(TaskName);
            log.Log(msg);
        }
    }
}
