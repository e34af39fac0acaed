namespace Oblelor.Admin.Patch;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

/// <summary>
/// Returns the ids of images to sync whose file is missing, under 100 bytes or fails to load. When
/// PerformDelete is set, each such image is detached from every product using it, its database row
/// is deleted and its file removed.
/// </summary>
public class ImageInvalid : ApiObject<ImageInvalid.Operation, List<int>>
{
    public ImageInvalid() : base("admin/api/patch/img-invalid")
    {
    }

    public override List<int> Process(Operation input)
    {
        var imgToFix = new List<int>();
        // Products are loaded once, on the first invalid image found with deletion on, and reused
        // for the rest of the scan.
        List<Product> products = null;

        foreach (var imageId in Images.GetImagesToSync())
        {
            var idImage = imageId.Id;
            var path = Product.PicturePath(idImage);

            var fileInfo = new FileInfo(path);
            // Existence is checked first because FileInfo.Length throws for a missing file; the
            // load check runs only for files large enough.
            if (!fileInfo.Exists || fileInfo.Length < 100 || !IsValidImage(path))
            {
                if (input.PerformDelete)
                {
                    if (products == null) products = Product.FindAll(false);
                    foreach (var product in products)
                        if (product.PictureId == idImage)
                        {
                            product.PictureId = 0;
                            product.Save();
                        }

                    WebSite.Sql.ExectSql($"delete from images where id = {idImage}");
                    // FileInfo.Delete does not throw when the file is already gone, so missing
                    // files pass through this step.
                    fileInfo.Delete();
                }

                imgToFix.Add(idImage);
            }
        }

        return imgToFix;
    }

    /// <summary>
    /// Any exception from loading counts as invalid; the image is disposed at once so the file is
    /// not kept locked before deletion.
    /// </summary>
    public bool IsValidImage(string path)
    {
        try
        {
            Image.FromFile(path).Dispose();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public class Operation
    {
        public bool PerformDelete { get; set; }
    }
}
