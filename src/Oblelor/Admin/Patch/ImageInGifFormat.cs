namespace Oblelor.Admin.Patch;

using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Oblelor.Api;
using Pos.Shared;
using Security;

/// <summary>
/// Scans the images to sync for files that are really GIF data, judged by their content starting
/// with GIF, and returns their ids. When ConvertToJpg is set, each such file is overwritten with a
/// JPEG re-encoding and its md5 column is updated to match.
/// </summary>
public class ImageInGifFormat : ApiObject<ImageInGifFormat.Operation, List<int>>
{
    public ImageInGifFormat() : base("admin/api/patch/img-gif")
    {
    }

    public override List<int> Process(Operation input)
    {
        var imgToFix = new List<int>();

        foreach (var imageId in Images.GetImagesToSync())
        {
            var path = Product.PicturePath(imageId.Id);
            // Reads each whole file as text only to check the leading GIF signature; files without
            // it are left alone.
            if (!File.ReadAllText(path).StartsWith("GIF")) continue;

            byte[] jpg;
            // The JPEG is produced even when ConvertToJpg is false, and the image is disposed
            // before the file may be overwritten.
            using (var image = Image.FromFile(path))
                jpg = Images.CompressToJpg(image, image.Width, 1000);
            if (input.ConvertToJpg)
            {
                File.WriteAllBytes(path, jpg);
                WebSite.Sql.ExectSql($"update images set md5 = '{UtilCrypto.ComputeMd5(jpg)}' where id = {imageId.Id}");
            }

            imgToFix.Add(imageId.Id);
        }

        return imgToFix;
    }

    public class Operation
    {
        public bool ConvertToJpg { get; set; }
    }
}
