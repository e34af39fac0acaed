using System.IO;

namespace Oblelor.IO
{
    /// <summary>
    /// Useful for dev and integration tests
    /// </summary>
    public class StreamToFile : IUploadStream
    {
        public StreamToFile(string folder)
        {
            Folder = folder;
        }

        protected string Folder { get; set; }

        public void Upload(Stream streamReceived, string filename)
        {
            // FileMode.Create overwrites an existing file of the same name.
            using (var fileStream = new FileStream(Path.Combine(Folder, filename), FileMode.Create))
            {
                streamReceived.CopyTo(fileStream);
            }
        }
    }
}
