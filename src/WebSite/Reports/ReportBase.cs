using Oblelor;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace WebSite.Reports
{
    /// <summary>
    /// A report file found on disk, with its last write time in UTC and a site-relative URL.
    /// </summary>
    public class ReportFile
    {
        public string Name;
        public DateTime Date;
        public string Url;

        public ReportFile(string name, DateTime date, string url)
        {
            Name = name;
            Date = date;
            Url = url;
        }
    }

    /// <summary>
    /// Base for generated report files; the file path is worked out from folder, name and creation
    /// time.
    /// </summary>
    public abstract class ReportBase
    {
        public DateTime DateCreated;

        public abstract string FileExtention { get; }

        public string Folder { get; }

        public string Name { get; }

        public string LocalFolder
        {
            // Mono maps a path only during a request; a report made elsewhere (a websocket) goes under the application's folder.
            get { return HostingEnvironment.MapPath(Path) ?? System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, Path.TrimStart('/')); }
        }

        public string Url
        {
            get { return ((ISettings)Settings.Current).GetFullUrl(Path); }
        }

        public string Path
        {
            // The local creation time is part of the file name, so two reports made at different
            // times do not overwrite each other.
            get { return $@"/reports/{Folder}/{Name} - {Util.DateTimeToStringFile(DateCreated.ToLocalTime())}.{FileExtention}"; }
        }
        protected ReportBase(string folder, string name)
        {
            Folder = folder;
            Name = name;
            DateCreated = DateTime.UtcNow;
        }

        /// <summary>
        /// Lists every file in the folder, whatever its extension. An empty list is returned when
        /// the folder does not exist.
        /// </summary>
        public static List<ReportFile> Find(string folder)
        {
            var result = new List<ReportFile>();

            var urlPath = $"/reports/{folder}/";
            // Needs a current HTTP request, unlike LocalFolder, which uses HostingEnvironment.
            var di = new DirectoryInfo(HttpContext.Current.Server.MapPath(urlPath));
            if (di.Exists)
            {
                foreach (var file in di.GetFiles())
                {
                    result.Add(new ReportFile(file.Name, file.LastWriteTimeUtc, urlPath + file.Name));
                }
            }

            return result;
        }
    }
}
