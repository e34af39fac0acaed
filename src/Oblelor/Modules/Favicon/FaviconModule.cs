using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;

namespace Oblelor.Modules.Favicon
{
    public class FaviconModule : IOblelorModule, IDisposable
    {
        public const int FaviconMaxSize = 256;
        public readonly FaviconSetting FaviconSetting;

        const int Size16 = 16, Size32 = 32, Size48 = 48, Size192 = 192;

        public const string PathAppleTouchIcon = "apple-touch-icon.png";

        public string BasePath = AppDomain.CurrentDomain.BaseDirectory;

        public FaviconModule(IDatabase db) {
            FaviconSetting = new FaviconSetting(db.Settings);
        }

        public void Register() {
        }

        public string GetFullPath(string relativePath) {
            return Path.Combine(BasePath, relativePath);
        }

        /// <summary>
        /// Uses the shorter side capped at 256. Sizes larger than the image are skipped, so the
        /// image is never scaled up.
        /// </summary>
        public void SetFavicon(Image image) {
            int size = Math.Min(image.Width, image.Height);
            if (size > FaviconMaxSize) size = FaviconMaxSize;
            FaviconSetting.IsEnable = true;
            FaviconSetting.ImageSize = size;
            // Bumping Version changes the ?v= query on every URL, so browsers fetch the new files
            // instead of cached ones.
            FaviconSetting.Version += 1;
            FaviconSetting.Save();
            GenerateFaviconSize(image, Size16);
            if (size >= Size32) GenerateFaviconSize(image, Size32);
            if (size >= Size48) GenerateFaviconSize(image, Size48);
            if (size >= Size192) GenerateFaviconSize(image, Size192);

            // The Apple icon is written at the full stored size, which GetAppleTouch also reports.
            var imgApple = Images.GetSquareThumbnail(image, size);
            imgApple.Save(GetFullPath(PathAppleTouchIcon), ImageFormat.Png);
        }

        void GenerateFaviconSize(Image image, int size) {
            var img = Images.GetSquareThumbnail(image, size);
            img.Save(GetFullPath(GetPath(size)), ImageFormat.Png);
        }

        public string GetPath(int size) {
            return $"favicon-{size}x{size}.png";
        }

        string GetUrl(int size) {
            return $"/{GetPath(size)}?v={FaviconSetting.Version}";
        }

        string GetUrlApple() {
            return $"/{PathAppleTouchIcon}?v={FaviconSetting.Version}";
        }

        /// <summary>
        /// Must offer the same sizes SetFavicon generated, or a link would point at a missing file.
        /// Both compare against the stored size.
        /// </summary>
        public List<HtmlHeaderElement> GetHeaders() {
            var lst = new List<HtmlHeaderElement>();
            if (FaviconSetting.IsEnable) {
                lst.Add(GetAppleTouch());
                lst.Add(GetIcon(Size16));
                var size = FaviconSetting.GetSize();
                if (size >= Size32) lst.Add(GetIcon(Size32));
                if (size >= Size48) lst.Add(GetIcon(Size48));
                if (size >= Size192) lst.Add(GetIcon(Size192));
            }
            return lst;
        }

        HtmlHeaderElement GetAppleTouch() {
            var size = FaviconSetting.GetSize(); 
            return new HtmlHeaderElement("link") {
                Attributes = {
                        { "rel", "apple-touch-icon" },
                        { "sizes", $"{size}x{size}" },
                        { "href", GetUrlApple() },
                        { "type", "image/png" }
                    }
            };
        }

        HtmlHeaderElement GetIcon(int size) {
            return new HtmlHeaderElement("link") {
                Attributes = {
                        { "rel", "icon" },
                        { "sizes", $"{size}x{size}" },
                        { "href", GetUrl(size) },
                        { "type", "image/png" }
                    }
            };
        }

        public void Dispose() {
        }
    }
}
