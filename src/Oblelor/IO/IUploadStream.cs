/*
 * Accepts an uploaded stream together with its file name.
 */
using System.IO;

namespace Oblelor.IO
{
    public interface IUploadStream
    {
        void Upload(Stream streamReceived, string filename);
    }
}
