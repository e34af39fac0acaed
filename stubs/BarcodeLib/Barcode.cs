// Stand-in for BarcodeLib (Brad Barnhill's barcode library; no registry serves it): the Barcode class and
// its TYPE enum, with only the members that src calls (ApiBarcode, StickerRender). CODE128 is the one
// symbology, encoded by Code128 (beside this file) and drawn as black bars on white.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BarcodeLib
{
    /// <summary>
    /// Symbologies the library can encode.
    /// </summary>
    public enum TYPE
    {
        CODE128
    }

    public class Barcode
    {
        private readonly string _data;
        private TYPE _type;
        private IBarcode _encoder;

        /// <summary>
        /// Width in pixels of the image EncodedImage draws.
        /// </summary>
        public decimal Width { get; set; } = 300;

        /// <summary>
        /// Height in pixels of the bars (the whole image for EncodedImage).
        /// </summary>
        public int Height { get; set; } = 150;

        /// <summary>
        /// The image drawn by the last Encode, null before.
        /// </summary>
        public Image EncodedImage { get; private set; }

        public Barcode(string data, TYPE type = TYPE.CODE128)
        {
            _data = data;
            _type = type;
        }

        public Image Encode()
        {
            return Encode(_type);
        }

        /// <summary>
        /// Encodes the text and draws it at Width x Height. Throws when the text cannot be encoded or
        /// the width leaves less than one pixel per module.
        /// </summary>
        public Image Encode(TYPE type)
        {
            _type = type;
            switch (type)
            {
                case TYPE.CODE128:
                    _encoder = new Code128(_data);
                    break;
                default:
                    throw new Exception("EENCODE-1: Unsupported encoding type specified.");
            }
            string modules = _encoder.Encoded_Value;

            int width = (int)Width;
            int height = Height;
            if (width <= 0 || height <= 0)
                throw new Exception("EGENERATE_IMAGE-1: Image size specified must be greater than zero.");
            // Whole pixels per module, with a quiet zone of ten modules on each side when there is room;
            // else two pixels per module with what margin remains; else the modules share the whole width
            // with each edge rounded to the nearest pixel.
            int n = modules.Length;
            if (width < n)
                throw new Exception("EGENERATE_IMAGE-2: Image size specified not large enough to draw image. (Bar size determined to be less than 1 pixel)");
            double moduleWidth = width / (n + 20);
            if (moduleWidth < 2)
                moduleWidth = width >= 2 * n ? 2 : (double)width / n;
            double left = Math.Floor((width - moduleWidth * n) / 2);

            var bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.None;
                int start = -1;
                for (int i = 0; i <= n; i++)
                {
                    bool bar = i < n && modules[i] == '1';
                    if (bar && start < 0)
                    {
                        start = i;
                    }
                    else if (!bar && start >= 0)
                    {
                        int x0 = (int)Math.Round(left + start * moduleWidth);
                        int x1 = (int)Math.Round(left + i * moduleWidth);
                        g.FillRectangle(Brushes.Black, x0, 0, x1 - x0, height);
                        start = -1;
                    }
                }
            }
            EncodedImage?.Dispose();
            EncodedImage = bitmap;
            return bitmap;
        }

        /// <summary>
        /// Draws the bars across the width of the bound, from its top, Height high (at most the bound's
        /// height). Encodes first if Encode was not called.
        /// </summary>
        public void DrawAtPosition(Graphics g, RectangleF bound)
        {
            if (_encoder == null)
                Encode(_type);
            string modules = _encoder.Encoded_Value;
            float moduleWidth = bound.Width / modules.Length;
            float height = Height > 0 ? Math.Min(Height, bound.Height) : bound.Height;
            int start = -1;
            for (int i = 0; i <= modules.Length; i++)
            {
                bool bar = i < modules.Length && modules[i] == '1';
                if (bar && start < 0)
                {
                    start = i;
                }
                else if (!bar && start >= 0)
                {
                    g.FillRectangle(Brushes.Black, bound.X + start * moduleWidth, bound.Y, (i - start) * moduleWidth, height);
                    start = -1;
                }
            }
        }
    }
}
