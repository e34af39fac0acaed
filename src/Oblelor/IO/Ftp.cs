using System;
using System.IO;
using System.Net;

namespace Oblelor.IO
{
    /// <summary>
    /// Port 21 and no SSL unless changed.
    /// </summary>
    public class FtpParameters
    {
        public string FtpServer { get; set; }
        public string FtpFolder { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public int FtpPort = 21;
        public bool IsEnableSsl { get; set; }
    }

    /// <summary>
    /// https://learn.microsoft.com/en-us/dotnet/framework/network-programming/how-to-upload-files-with-ftp
    /// </summary>
    public class Ftp : IUploadStream
    {
        private readonly FtpParameters _parameters;

        public Ftp(FtpParameters parameters)
        {
            _parameters = parameters;
        }

        public void Upload(Stream streamToSend, string filename)
        {
            // Rewound here too, so callers may pass a stream at any position.
            streamToSend.Position = 0; 
            var request = CreateFtpRequest(filename);
            request.Method = WebRequestMethods.Ftp.UploadFile;

            using (var requestStream = request.GetRequestStream())
            {
                streamToSend.CopyTo(requestStream);
            }

            using (var response = (FtpWebResponse)request.GetResponse())
            {
                // ClosingData (226) is the success reply after a completed upload; anything else
                // throws.
                if (response.StatusCode != FtpStatusCode.ClosingData)
                {
                    throw new OblelorException("Upload error to " + filename, response.StatusDescription);
                }
            }
        }

        public void Download(string filename, Stream stream)
        {
            var request = CreateFtpRequest(filename);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
        }

        private FtpWebRequest CreateFtpRequest(string filename)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(GetUri(filename));
            // Timeout is in milliseconds, so requests wait one second.
            request.Timeout = 1000;
            SetSsl(request);
            SetCredential(request);
            return request;
        }

        private void SetCredential(FtpWebRequest request)
        {
            request.Credentials = new NetworkCredential(_parameters.FtpUsername, _parameters.FtpPassword);
        }

        private void SetSsl(FtpWebRequest request)
        {
            if (_parameters.IsEnableSsl)
            {
                request.EnableSsl = true;
            }
        }

        private Uri GetUri(string filename)
        {
            string newStr = filename;
            if (!string.IsNullOrEmpty(_parameters.FtpFolder))
            {
                // Path.Combine on Windows joins with a backslash, which UriBuilder turns into a
                // path segment.
                newStr = Path.Combine(_parameters.FtpFolder, newStr);
            }

            var builder = new UriBuilder("ftp", _parameters.FtpServer, _parameters.FtpPort, newStr);
            return builder.Uri;
        }
    }
}
