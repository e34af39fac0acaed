using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Pos.Shared
{
    public static class Images
    {
        public const string SqlTableName = "images";
        public enum CropPosition
        {
            Center, Left, Right, Top, Bottom
        }
        public enum Type : byte
        {
            Product, Sticker, Store, Signature, WebSite, Promotion
        }

        /// <summary>
        /// Scales the image to fit inside a size×size square, preserving the aspect ratio and
        /// centering it; e.g. 400×200 into 100 gives ratio 0.25, drawn 100×50 at y=25.
        /// </summary>
        public static Image GetPaddedAspectRatioThumbnail(Image img, int size, bool? whiteBackground)
        {
            Size initialSize = new Size(size, size);
            double newRatio = Math.Min(((double)initialSize.Width / (double)img.Width), ((double)initialSize.Height / (double)img.Height));
            Bitmap finalImage = new Bitmap(initialSize.Width, initialSize.Height);

            using (var graphic = Graphics.FromImage(finalImage))
            {
                // A null background leaves the margins transparent.
                if (whiteBackground != null)
                {
                    Brush brush = ((bool)whiteBackground) ? Brushes.White : Brushes.Black;
                    graphic.FillRectangle(brush, 0, 0, initialSize.Width, initialSize.Height);
                }
                Util.SetGraphicHiQuality(graphic);
                int newWidth = System.Convert.ToInt32(img.Width * newRatio);
                int newHeight = System.Convert.ToInt32(img.Height * newRatio);

                int x_for_image = ((initialSize.Width - newWidth) / 2);
                int y_for_image = ((initialSize.Height - newHeight) / 2);
                graphic.DrawImage(img, x_for_image, y_for_image, newWidth, newHeight);
            }
            return finalImage;
        }

        /// <summary>
        /// Crops the largest centred or edge-aligned square, then scales it to newSize; e.g.
        /// 300×200 centred takes x=50 and a 200-pixel side.
        /// </summary>
        public static Image GetSquareThumbnail(Image img, int newSize, CropPosition crop = CropPosition.Center)
        {
            int x = 0, y = 0, outsize;
            // A square image takes the else branch with y=0, so every crop position gives the same
            // result.
            if (img.Width > img.Height)
            {
                switch (crop)
                {
                    case CropPosition.Left:
                        x = 0;
                        break;
                    case CropPosition.Right:
                        x = img.Width - img.Height;
                        break;
                    default:
                        x = (img.Width - img.Height) / 2;
                        break;
                }
                outsize = img.Height;
            }
            else
            {
                switch (crop)
                {
                    case CropPosition.Top:
                        y = 0;
                        break;
                    case CropPosition.Bottom:
                        y = img.Height - img.Width;
                        break;
                    default:
                        y = (img.Height - img.Width) / 2;
                        break;
                }
                outsize = img.Width;
            }

            Bitmap result = new Bitmap(newSize, newSize);
            // on efface l'image si jamais il est plus petite que le carré à créer
            using (Graphics graphic = Graphics.FromImage(result))
            {
                Util.SetGraphicHiQuality(graphic);
                graphic.FillRectangle(Brushes.White, 0, 0, newSize, newSize);
                graphic.DrawImage(img, new Rectangle(0, 0, newSize, newSize), x, y, outsize, outsize, GraphicsUnit.Pixel);
            }
            return result;
        }

        /// <summary>
        /// Re-encodes as both JPEG at quality 92 and PNG and returns the smaller. Returns null when
        /// the source is not GIF and its given size is smaller than both, meaning the original
        /// should be kept. Takes ownership of bmp and disposes it.
        /// </summary>
        public static byte[] CompressToJpg(Image bmp, int originalImageSize, int maxWidth = 1000)
        {
            bool isGif = ImageFormat.Gif.Equals(bmp.RawFormat);

            if (bmp.Width > maxWidth)
            {
                // Height scales with width using integer math, e.g. 2000×1500 at max 1000 gives
                // 1000×750.
                Bitmap resizedImage = new Bitmap(maxWidth, bmp.Height * maxWidth / bmp.Width);
                resizedImage.MakeTransparent(Color.White);
                using (Graphics g = Graphics.FromImage(resizedImage))
                {
                    Util.SetGraphicHiQuality(g);
                    g.Clear(Color.White);
                    g.DrawImage(bmp, new Rectangle(Point.Empty, resizedImage.Size));
                }
                bmp.Dispose();
                bmp = resizedImage;
            }
            else
            {
                // Redrawing onto a white-cleared bitmap flattens transparency before encoding,
                // since JPEG cannot keep alpha.
                Bitmap newImage = new Bitmap(bmp.Width, bmp.Height);
                using (Graphics g = Graphics.FromImage(newImage))
                {
                    g.Clear(Color.White);
                    g.DrawImage(bmp, new Rectangle(Point.Empty, bmp.Size), new Rectangle(Point.Empty, bmp.Size), GraphicsUnit.Pixel);
                }
                bmp.Dispose();
                bmp = newImage;
            }


            byte[] jpgData;
            using (MemoryStream jpgStream = new MemoryStream())
            {
                var immageCodec = GetEncoder(ImageFormat.Jpeg);
                using (EncoderParameters encoderParams = new EncoderParameters(1))
                {
                    using (EncoderParameter qualityParam = encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L))
                    {
                        bmp.Save(jpgStream, immageCodec, encoderParams);
                    }
                }

                jpgData = jpgStream.ToArray();
            }

            byte[] pngData;
            using (MemoryStream pngStream = new MemoryStream())
            {
                bmp.Save(pngStream, ImageFormat.Png);

                pngData = pngStream.ToArray();
            }

            bmp.Dispose();
            // An originalImageSize of 0 means unknown and always allows a result.
            if (!isGif && originalImageSize != 0 && originalImageSize < pngData.Length && originalImageSize < jpgData.Length)
            {
                return null;
            }

            if (pngData.Length < jpgData.Length)
            {
                return pngData;
            }

            return jpgData;
        }

        /// <summary>
        /// Searches the decoder list; the result is used for JPEG, whose entry shares the format
        /// id. Returns null when nothing matches.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for id 0; a missing file throws from Image.FromFile.
        /// </summary>
        public static Bitmap GetPicture(int idImage, bool asyncNotUsed)
        {
            if (idImage == 0)
            {
                return null;
            }

            return Image.FromFile(Product.PicturePath(idImage)) as System.Drawing.Bitmap;
        }

        public static Bitmap GetPictureFullSize(int idImage, Oblelor.ImageExtension imageExtension)
        {
            return Images.GetPicture(idImage, false);
        }

        public static Images.Type GetImageType(int id)
        {
            // A missing row converts through DbNullToInt to the first enum value, Product.
            return (Images.Type)WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar($"select top 1 type from {SqlTableName} where id = {id}"));
        }

        public static int GetNbImages()
        {
            return WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar("select count(id) from  images (nolock)"));
        }

        /// <summary>
        /// Lists images with sync = 0 together with their stored MD5; nolock reads can include
        /// uncommitted rows.
        /// </summary>
        public static List<ImageIdMd5> GetImagesToSync()
        {
            List<ImageIdMd5> result = new List<ImageIdMd5>();
            using (var cn = WebSite.Sql.GetConnection())
            {
                using (var cmd = WebSite.Sql.CreateCommand(cn, "select id, md5 from  images (nolock) where sync = 0"))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.Add(new ImageIdMd5
                            {
                                Id = WebSite.Sql.DbNullToInt(dr[0]),
                                Md5 = WebSite.Sql.DbNullToString(dr[1])
                            });
                        }
                        return result;
                    }
                }
            }
        }

        public static void SetImageSync(int idImage)
        {
            WebSite.Sql.ExectScalar($"update {SqlTableName} set sync = 1 where id = {idImage}");
        }


        public static void ResetSync()
        {
            // Clears the flag on every row, so the next call to GetImagesToSync returns all images
            // again.
            WebSite.Sql.ExectScalar("update images set sync = 0");
        }
    }
}
