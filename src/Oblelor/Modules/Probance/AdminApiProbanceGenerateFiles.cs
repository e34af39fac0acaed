using Oblelor.Admin.Api;
using Pos.Shared;
using System.Collections.Generic;
using Oblelor.IO;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Back-office call that runs the daily export now, either uploading it or writing files
    /// locally for download.
    /// </summary>
    public class AdminApiProbanceGenerateFiles : AdminApiBaseJson<bool, List<string>>
    {
        public const string Url = "/admin/api/probance/generateDownloadFileProductAndUpload";

        public AdminApiProbanceGenerateFiles() : base(Permission.CanBackOffice, Url)
        {
        }

        public override List<string> Process(bool upload)
        {
            var probanceSettings = new ProbanceSettings(Settings);
            // Without upload, files go to a temporary "probance" folder for download instead of
            // SFTP.
            IUploadStream uploadStream = upload ? new ProbanceFtp(probanceSettings): new StreamToFile(new WebSite.TemporaryStorage("probance", WebSite.TemporaryStorage.FileType.Txt, 30).GetFolder(true));
            var task = new ProbanceDailyTask(GlobalDb.DefaultNotNull, probanceSettings, uploadStream);
            var files = task.Run().Files;
            // Names are returned only for local files; after an upload the answer is null.
            return upload ? null : files;
        }
    }
}
