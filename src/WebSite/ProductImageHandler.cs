using Pos.Shared;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Oblelor;
using static Pos.Shared.Images;

namespace WebSite {
    /// <summary>
    /// Serves product and picture images from disk, creating thumbnails the first time a size is
    /// asked for; the same instance is used as route handler and is marked reusable, so it keeps no
    /// per-request state.
    /// </summary>
    public class ProductImageHandler : IHttpHandler, IRouteHandler
    {
        const  string _thumbmailPrefix = "t";

        /// <summary>
        /// An empty PathInfo means the request came through a route, which supplies imageid and
        /// size; otherwise the path is read as "id", "t&lt;size&gt;-id",
        /// "t&lt;size&gt;-idProduct-name..." or "idProduct-name...".
        /// </summary>
        public void ProcessRequest(HttpContext context) {

            String path = context.Request.PathInfo;
            context.Trace.Warn("PathInfo: " + path);
            
            context.Response.ContentType = "image/jpg";
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            // Images are cached publicly for a year unless a product path shortens this to seven
            // days below.
            context.Response.Cache.SetExpires(DateTime.Today.AddYears(1));
            context.Response.Cache.SetRevalidation(HttpCacheRevalidation.None);

            if (string.IsNullOrWhiteSpace(path)) {
                var values = context.Request.RequestContext.RouteData.Values;
                var pictureid = values["imageid"].ToInt();
                if (pictureid == 0) {
                    context.Response.StatusCode = 404;
                    return;
                }

                SendPicture(context, pictureid, _thumbmailPrefix + values["size"]);
            } else {
                if (string.IsNullOrWhiteSpace(path)) {
                    NotFound(context);
                    return;
                }

                path = path.TrimStart('/');
                var p = path.Split('-');

                string prefix = p[0];
                context.Trace.Warn("Prefix: " + prefix);

                // A single segment is a picture id; size comes from the query string and full=true
                // returns the original file.
                if (p.Length == 1) {
                    int sizeValue = (context.Request.QueryString["size"] ?? "").StrToInt();
                    string size = sizeValue > 0 ? Math.Min(sizeValue, 1000).ToString() : null;
                    int picId = prefix.StrToInt();
                    context.Trace.Warn($"Send By Id: {picId} size:{size}");

                    SendPicture(context, picId, context.Request.QueryString["full"] == "true" ? null : _thumbmailPrefix + size);
                    return;
                }

                int idProduct = 0;
                if (prefix.StartsWith(_thumbmailPrefix, StringComparison.CurrentCultureIgnoreCase)) {
                    context.Trace.Warn("thumbnail");
                    // With three or more segments the second one is the product id; with exactly
                    // two it is a picture id sent with the given thumbnail prefix.
                    if (p.Length > 2) {
                        idProduct = p[1].StrToInt();
                        path = string.Join("-", p.Skip(1));
                        context.Trace.Warn($"idProduct:{idProduct} pathinfo:{path}");
                    } else if (p.Length == 2) {
                        int idPicture   = p[1].StrToInt();
                        context.Trace.Warn($"idPicture:{idPicture}");
                        SendPicture(context, idPicture, prefix);
                        return;
                    }
                } else {
                    // Without the thumbnail prefix the first segment is the product id and the
                    // original picture is sent.
                    idProduct = prefix.StrToInt();
                    prefix    = null;
                }

                var product = Product.Cache(idProduct);
                if (product == null || !product.HasPicture) {
                    context.Trace.Warn($"Product id:{idProduct} not found or no picture");
                    NotFound(context);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(prefix)) {
                    // Thumbnail responses point to the product's main picture URL as canonical.
                    context.Response.AddHeader("Link", $"<{Settings.Current.WebSite}{product.PictureUrl}>; rel=\"canonical\"");
                }

                context.Response.Cache.SetExpires(DateTime.Now.ToUniversalTime().AddDays(7));
                context.Response.Cache.SetMaxAge(new TimeSpan(7, 0, 0, 0));
              
                SendPicture(context, product.PictureId, prefix);
            }
        }

        private void SendPicture(HttpContext context, int pictureId, string prefix) {
            // A bare "t" with no size means the configured primary image size.
            if (prefix == _thumbmailPrefix) {
                prefix = "t" + Settings.Current.DisplayProductPrimaryImageSize;
            }

            string outputFilename = Product.PicturePath(pictureId, prefix);
 
            
            try {                
                // Locks on the path string so the same thumbnail is not built twice at once; this
                // only holds when both requests use the same string instance.
                lock (outputFilename) {
                    if (File.Exists(outputFilename)) {
                        context.Response.WriteFile(outputFilename);
                        return;
                    }

                    if (prefix != null) {
                        string origFilename = Product.PicturePath(pictureId, null);
                        if (!File.Exists(origFilename)) {
                            NotFound(context);
                            return;
                        }

                        using var img = Image.FromFile(origFilename);
                        // The size follows the one-letter prefix, e.g. "t300" gives 300; a size
                        // that cannot be read falls back to the primary image size.
                        int requestedSize = Math.Min(prefix.Substring(1).StrToInt(Settings.Current.DisplayProductPrimaryImageSize), 1000);
                        // A square original no larger than the requested size is copied as it is,
                        // so small images are never enlarged.
                        if (img.Width == img.Height && img.Width <= requestedSize) {
                            Util.CreateFolderIfNeeded(outputFilename);
                            File.Copy(origFilename, outputFilename);
                            context.Response.WriteFile(origFilename); // Send original file if it is square and smaller than requested
                            return;
                        }

                        Image thumbNail;
                        // Product pictures become square thumbnails; other picture types keep
                        // their aspect ratio.
                        if (GetImageType(pictureId) == Images.Type.Product)
                            thumbNail = img.GetSquareThumbnail(requestedSize);
                        else
                            thumbNail = GetAspectRatioThumbnail(img, requestedSize);

                            
                        Util.CreateFolderIfNeeded(outputFilename);
                        ImageCodecInfo encoder = GetEncoder(ImageFormat.Jpeg);
                        using var encoderParams = new EncoderParameters(1);
                        // JPEG quality 85 on a scale of 0 to 100.
                        using var encoderParam = encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);

                        thumbNail.Save(outputFilename, encoder, encoderParams);
                        thumbNail.Dispose();
                        context.Response.WriteFile(outputFilename);
                        return;
                    }

                    // With no prefix and no file on disk there is nothing to build from.
                    NotFound(context);
                }
            } catch (Exception ex) {
                ExceptionLog.Log("Cannot send picture " + outputFilename, ex);
                NotFound(context);
            }
        }
        
        private Image GetAspectRatioThumbnail(Image img, int newWidth)
        {
            // Height keeps the ratio, e.g. 800x600 at width 400 gives 400x300; integer division
            // rounds down.
            var newHeight = newWidth * img.Height / img.Width;
            var bitmap = new Bitmap(newWidth, newHeight);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // White fill so transparent parts of the source come out white in the JPEG.
                graphics.FillRectangle(Brushes.White, 0, 0, newWidth, newHeight);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.DrawImage(img, 0, 0, newWidth, newHeight);
            }
            return bitmap;
        }

        private void NotFound(HttpContext context) {
            context.Response.StatusCode = 404;
            context.Response.ContentType = "image/png";
            context.Response.TransmitFile(context.Server.MapPath("/images/pos/photoNA.png"));
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
