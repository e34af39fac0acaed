using Oblelor;
using Oblelor.Api;
using static Oblelor.GlobalDb;
using Oblelor.Models;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Renders a sticker for one product as a PNG. Errors are also returned as PNG images carrying
    /// the message, so an image element shows them.
    /// </summary>
    public class AdminApiStickerRender : IAjaxHandler
    {
        public string HandlerPath => "/admin/api/sticker/render";

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "image/png";
            // Any origin may load the image.
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            // Keeps IIS from replacing this response with its own error page.
            context.Response.TrySkipIisCustomErrors = true;
            
            string idStickerStr = context.Request.QueryString["idSticker"];
            Sticker sticker = GlobalDb.DefaultNotNull.Stickers.Get(Util.StrToInt(idStickerStr));
            if (sticker==null)
            {
                SendError(context, "Étiquette #"+ idStickerStr + " non existante");
                return;
            }

            string productCode = context.Request.QueryString["productCode"];
            Product product = Product.Cache(productCode);
            if (product == null)
            {
                // The sticker is passed so the error image has the sticker's size.
                SendError(context, "Produit '"+ productCode + "' non trouvé", sticker);
                return;
            }

            Bitmap bmp = new Bitmap(sticker.Width, sticker.Height);
            Graphics graphics = Graphics.FromImage(bmp);
            graphics.Clear(Color.White);

            StickerRender sticker_render = new StickerRender(sticker, product);
            // Render returns the height the content actually used.
            int lastGoodHeight = sticker_render.Render(graphics);
            // A bitmap cannot be resized, so a variable-height sticker is drawn twice. The first
            // pass measures the height and the second draws on a bitmap cut to it, for example 400
            // down to 250.
            if (sticker.HasVariableHeight)
            {
                graphics.Dispose();
                bmp.Dispose();
                bmp = new Bitmap(sticker.Width, lastGoodHeight);
                graphics = Graphics.FromImage(bmp);
                graphics.Clear(Color.White);
                sticker_render.Render(graphics);
            }

            // The image must be written before the bitmap is disposed, since Save reads from it.
            WriteImageToStream(context, bmp);
            graphics.Dispose();
            bmp.Dispose();
        }

        private void SendError(HttpContext context, string error, Sticker sticker = null)
        {
            // Without a sticker, the error image is 300 by 100.
            Bitmap bmp = new Bitmap(sticker?.Width ?? 300, sticker?.Height ?? 100);
            Graphics graphics = Graphics.FromImage(bmp);
            graphics.Clear(Color.White);
            using (Font font = new Font("Sergeo UI", 12.0f, FontStyle.Bold))
                graphics.DrawString(error, font, Brushes.Black, 0, 0);

            WriteImageToStream(context, bmp);
            graphics.Dispose();
            bmp.Dispose();
        }

        private void WriteImageToStream(HttpContext context, Bitmap bmp)
        {
            MemoryStream stream = new MemoryStream();
            bmp.Save(stream, ImageFormat.Png);
            // Copies the whole PNG from the stream into one array for BinaryWrite.
            byte[] data = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(data, 0, (int)stream.Length);

            context.Response.BinaryWrite(data);
        }

        public bool IsReusable => true;

        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            return this;
        }
    }
}
