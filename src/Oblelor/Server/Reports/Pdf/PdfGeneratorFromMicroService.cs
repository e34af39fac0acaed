using System;
using System.Net;
using System.Text;

namespace Oblelor.Server.Reports.Pdf
{
    public class PdfGeneratorFromMicroService : IPdfGenerator
    {
        public string Url = "http://pdf-service.example/api/pdf/";

        /// <summary>
        /// Loopback URIs are not sent to the service. The bytes returned are the URI text, not a
        /// PDF.
        /// </summary>
        public byte[] FromUri(Uri uri)
        {
            if (uri.IsLoopback)
            {
                return Encoding.UTF8.GetBytes(uri.ToString());
            }
            var cn = new WebClient();
            // Remote call, we build the url
            var remoteUrl = Url + "?url=" + System.Net.WebUtility.UrlEncode(uri.ToString());
            return cn.DownloadData(new Uri(remoteUrl));
        }



    }
}
