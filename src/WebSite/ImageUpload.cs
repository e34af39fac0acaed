using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using Oblelor;
using Oblelor.Security;
using Pos.Shared;
using static Pos.Shared.Images;

namespace WebSite {
    /// <summary>
    /// Stores each uploaded picture once, keyed by the MD5 of its bytes.
    /// </summary>
    public static class ImageUpload{

        /// <summary>
        /// Returns the id of an image with this MD5, or 0 when none exists.
        /// </summary>
        public static int ImageExist(string md5) {
            try {
                using var cn = Sql.GetConnection();
                using (var cm = new SqlCommand("select top 1 id from images (nolock) where md5 = @pmd5", cn)) {
                    cm.Parameters.Add("@pMd5", System.Data.SqlDbType.Char).Value = md5;

                    return Sql.DbNullToInt(cm.ExecuteScalar());
                }
            } catch (Exception ex) {
                ExceptionLog.Log("Web service", ex);
                throw;
            }
        }

        public static int UploadImage(byte[] bytes, bool resizeToSquare, Pos.Shared.Images.Type imgType, string md5 = null) {
            try {

                // Empty input stores nothing and returns 0.
                if (bytes == null || bytes.Length == 0) {
                    return 0;   
                }

                if (md5 == null) {
                    md5 = UtilCrypto.ComputeMd5(bytes);
                }
                
                // check if the image already exist
                int imageId = ImageExist(md5);
                if (imageId != 0)
                    return imageId;

                // The database row is created before the file is written; the row is removed again
                // if the file cannot be written.
                int id = GetImageId(imgType, md5);

                try {
                    string outputFilename = Product.PicturePath(id, null);

                    Util.CreateFolderIfNeeded(outputFilename);

                    if (resizeToSquare)
                        bytes = ResizeToSquare(bytes);

                    File.WriteAllBytes(outputFilename, bytes);
                } catch {
                    DeleteImage(id);
                    throw;
                }

                if (Settings.Current.ImagesExternal) {
                    UploadFile(id, md5);
                }

                return id;

            } catch (Exception ex) {
                ExceptionLog.Log("Web service", ex);
                throw;
            }
        }

        /// <summary>
        /// Pads a non-square image to a square whose side is the longer edge, keeping the original
        /// bytes when compression returns null.
        /// </summary>
        private static byte[] ResizeToSquare(byte[] bytes) {
            using var img = Image.FromStream(new MemoryStream(bytes));

            if (img.Width != img.Height) {
                using var resized = img.GetPaddedAspectRatioThumbnail(Math.Max(img.Width, img.Height), true);
                // The original byte length is passed as the size target for the compression.
                var newBytes = resized.CompressToJpg(bytes.Length);
                if (newBytes != null)
                    bytes = newBytes;
            }

            return bytes;
        }

        static int GetImageId(Pos.Shared.Images.Type imgType, string md5) {

            using var cn = Sql.GetConnection();

            // select @@identity returns the id created by this insert.
            using var cm = new SqlCommand("insert into images (md5, [type]) values (@pmd5, @pType); select @@identity;", cn);
            cm.Parameters.Add("@pMd5" , System.Data.SqlDbType.Char).Value = md5;
            cm.Parameters.Add("@pType", System.Data.SqlDbType.Int).Value = (int)imgType;

            return Sql.DbNullToInt(cm.ExecuteScalar());
        }

        private static void DeleteImage(int id) {
            using var cn = Sql.GetConnection();
            using var cm = new SqlCommand("delete from images where id = @pId", cn);
            cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
            cm.ExecuteNonQuery();
        }

        public static void UploadFile(int idImage, string md5) {


            string file = Product.PicturePath(idImage, null);
            
            var fileInfo = new FileInfo(file);
            var exist    = fileInfo.Exists;
            // A missing file or one under 100 bytes is logged and rejected before anything is
            // sent.
            if (!exist || fileInfo.Length < 100) {
                var why = $"file size is too small ({fileInfo.Length})";
                if (!exist)
                    why = $"file do not exist";

                Pos.LogFile.LogJson("sync-image", new { idImage, md5, status = 415, msg = "The file " + file + " has invalid: " + why }, lineBreakAfter: true);
                Pos.LogFile.LogJson("sync-image-error", new { idImage, md5, status = 415, msg = "The file " + file + " has invalid: " + why }, lineBreakAfter: true);
                throw new OblelorException(why);
            }

            var content = new MultipartFormDataContent();
            content.Add(new StringContent(Settings.Current.IdCompany.ToString()), "customer_id");
            content.Add(new StringContent(idImage.ToString()), "image_id");
            content.Add(new StringContent(md5), "md5");
            content.Add(new StringContent(fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")), "date_modified");
            content.Add(new StringContent(Settings.Current.Get("image_api_token", "YOUR_IMAGE_API_TOKEN")), "api_token");
            
            var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            content.Add(new StreamContent(fileStream), "uploaded_image", $"image{idImage}.jpg");
            
            var api_url = "https://images.example/api/push-in.php";

            var http    = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            try {
                var timer    = Stopwatch.StartNew();
                var response = http.PostAsync(api_url, content);
                // The wait is bounded by the same 10 seconds as the client timeout.
                response.Wait(http.Timeout);
                var resp     = response.Result;
                string respContent = null;
                try {
                    if (resp.StatusCode == HttpStatusCode.UnsupportedMediaType)
                        throw new OblelorException($"Unsupported type: {resp.StatusCode}");

                    // Only 201 Created counts as success; the image is marked synced only in that
                    // case.
                    if (resp.StatusCode != HttpStatusCode.Created)
                        throw new OblelorException(resp.Content.ReadAsStringAsync().Result);

                    SetImageSync(idImage);
                } finally {
                    Pos.LogFile.LogJson("sync-image", new {
                        idImage,
                        md5,
                        status   = resp.StatusCode,
                        msg      = respContent,
                        duration = timer.ElapsedMilliseconds
                    }, lineBreakAfter: true);
                }
            } catch (Exception ex) {
                ExceptionLog.Log("Error while uploading image to external server", ex);
                throw;
            }
        }
    }
}
