using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.IO;
using System.Threading;

namespace Oblelor.Modules
{
    /// <summary>
    /// Imports transaction JSON files dropped into the drop folder, at startup and whenever a file
    /// is created.
    /// </summary>
    public class ModuleTransactionDrop : IOblelorModule
    {
        private readonly string _folder;
        // Each created file starts a scan of the whole folder, so scans run one at a time: two at once would take the
        // same file, and the second would remove it while the first still saves the sale.
        private readonly object _scanLock = new object();

        public void Dispose()
        {
        }

        public void Register()
        {
            try
            {
                // A failure here only logs, leaving the module with the startup import only and no
                // live watching.
                var watcher = new FileSystemWatcher(_folder, "*");
                watcher.EnableRaisingEvents = true;
                watcher.Created += FileSystemWatcher_Created;
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(nameof(ModuleTransactionDrop), ex);
            }
        }

        public ModuleTransactionDrop(IDatabase db)
        {
            _folder = Util.GetFullPathAndCreateDirectory("Transactions\\drop");
            // Files left from before startup are imported here, before any watcher exists.
            ProcessFilesInFolder();
        }

        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Gives the writer time to finish the file; a slower write can still be read half-done
            // and fail to parse.
            Thread.Sleep(100); //Wait for file to be completed
            // The whole folder is rescanned, so files missed by earlier events are picked up too.
            ProcessFilesInFolder();
        }

        private void ProcessFilesInFolder()
        {
            lock (_scanLock)
            try
            {
                foreach (var file in Directory.EnumerateFiles(_folder))
                {
                    // A file that fails to read or parse is logged and left for the next scan; the
                    // remaining files are still processed.
                    ProcessFile(file);
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(nameof(ModuleTransactionDrop), ex);
            }
        }

        private void ProcessFile(string file)
        {
            Transaction transaction;
            try
            {
                var json = File.ReadAllText(file);
                transaction = JsonConvert.DeserializeObject<Transaction>(json);
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(nameof(ModuleTransactionDrop), ex);
                return;
            }
            // A file that deserializes to null stays in the folder and is read again on every
            // scan.
            if (transaction == null) return;

            try
            {
                transaction.Save();
                // Deleted only after a successful save; on failure the file stays and is retried
                // on the next scan.
                File.Delete(file);
            }
            catch (Exception ex)
            {
                ExceptionLog.Log($"Fail to import transaction {transaction.IdCommit} from the drop folder", ex);
            }
        }
    }
}
