using Oblelor;
using Pos;
using Pos.Shared;
using System;
using System.IO;
using System.Web;

namespace WebSite
{
    /// <summary>
    /// Classe qui gère la sauvegarde de fichiers temporaires.
    /// </summary>
    public class TemporaryStorage
    {
        /// <summary>
        /// Files are kept in a folder named by the category, one file per tag with the extension of
        /// the file type.
        /// </summary>
        private readonly string _category;
        private readonly FileType _fileType;
        private readonly double _nbDaysKeep;

        public enum FileType
        {
            Json,
            Html,
            Txt
        }

        /// <summary>
        /// For example FileType.Json gives "json", used both when naming files and when filtering
        /// them for deletion.
        /// </summary>
        public string FileExtention => _fileType.ToString().ToLower();

        /// <summary>
        /// The category must not be blank since it names the storage folder; files are kept 30 days
        /// by default.
        /// </summary>
        public TemporaryStorage(string category, FileType fileType, double nbDaysKeep = 30)
        {
            if (string.IsNullOrWhiteSpace(category))
                throw new OblelorException("Category not specified");
            _category = category;
            _fileType = fileType;
            _nbDaysKeep = nbDaysKeep;
        }

        public string GetFilename(string tag)
        {
            return GetFolder(true) + tag + "." + FileExtention;
        }


        /// <summary>
        /// Deletes files of this type whose last write is older than the retention period and
        /// returns how many were deleted; 0 if the folder does not exist.
        /// </summary>
        public int DeleteOld()
        {
            string path = GetFolder(false);

            if (!Directory.Exists(path)) return 0;

            DirectoryInfo dir = new DirectoryInfo(path);

            int nbDeleted = 0;
            
            foreach (FileInfo item in dir.EnumerateFiles("*." + FileExtention))
            {

                // With 30 days kept, a file last written on the 1st is deleted on any run after
                // the same time on the 31st.
                if (item.LastWriteTime.AddDays(_nbDaysKeep) < DateTime.Now)
                {
                    item.Delete();
                    nbDeleted += 1;
                }

            }

            return nbDeleted;
        }

        /// <summary>
        /// Only the write path creates the folder; the deletion path must not create an empty one.
        /// </summary>
        public string GetFolder(bool createFolder)
        {
            if (createFolder)
                return Util.GetFullPathAndCreateDirectory(_category);

            return Util.GetFullPath(_category);
        }

    }
}
