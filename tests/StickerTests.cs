using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.TestHelpers;
using ZXing;

namespace Tests
{
  /// <summary>Shelf stickers: a layout saved with admin/api/sticker/save, drawn for a product by admin/api/sticker/render
  /// (StickerRender), and the error images of that handler. Texts are checked against the same text drawn here with the
  /// same font and settings (both sides use the machine's libgdiplus), barcodes by decoding them.</summary>
  [Collection("program")]
  public class StickerTests
  {
    readonly ProgramFixture program;
    public StickerTests(ProgramFixture program) { this.program = program; }

    /// <summary>The products every test draws: a plain one with a barcode at 12,99 $, one at 12,99 $ sold off at 9,99 $,
    /// and 500 g of nuts at 5 $ of the zero-rated tax with a long text field; made once per run through the program's
    /// classes.</summary>
    class Products
    {
      public string Coffee, CoffeeBarcode, Tea, Nuts, NutsBarcode;
    }

    static Products _products;
    static readonly SemaphoreSlim ProductsLock = new SemaphoreSlim(1, 1);

    const string LongText = "Un texte assez long pour passer sur plusieurs lignes dans la case de l'étiquette, et même plus encore.";

    /// <summary>
    /// ten digits from 1000000000 to 1999999999, then "12", so twelve in all; a hash of 5 gives
    /// "100000000512". The uint cast keeps negative hashes in that range.
    /// </summary>
    static string UniqueDigits() => ((uint)Guid.NewGuid().GetHashCode() % 1000000000u + 1000000000u).ToString() + "12";

    async Task<Products> TheProducts()
    {
      // a semaphore rather than lock, because the wait is awaited. xUnit makes a new instance for
      // each test, so the products live in a static field and are made once per run.
      await ProductsLock.WaitAsync();
      try
      {
        if (_products != null) return _products;
        var products = new Products { Coffee = Unique("CAFE"), CoffeeBarcode = UniqueDigits(), Tea = Unique("THE"), Nuts = Unique("NOIX"), NutsBarcode = UniqueDigits() };
        // this is C# text the program runs; the doubled braces of the interpolated string become
        // single ones. Tea has no barcode. The tax, price-per-unit and variable-height tests rely
        // on the nuts' 'Z' tax code, their 500 g volume and their long TextField2Fr.
        var output = program.RunOnProgramClasses(
          $"var coffee = new Pos.Shared.Product {{ Code = \"{products.Coffee}\", TitleFr = \"Café moulu\", TitleEn = \"Ground coffee\", Type = Pos.Shared.ProductType.NonInventoryProduct, Price = 12.99m }};\n" +
          $"coffee.BarcodeAdd(\"{products.CoffeeBarcode}\");\ncoffee.Save();\n" +
          $"new Pos.Shared.Product {{ Code = \"{products.Tea}\", TitleFr = \"Thé\", Type = Pos.Shared.ProductType.NonInventoryProduct, Price = 12.99m, PriceLiquidation = 9.99m }}.Save();\n" +
          $"var nuts = new Pos.Shared.Product {{ Code = \"{products.Nuts}\", TitleFr = \"Noix\", Type = Pos.Shared.ProductType.NonInventoryProduct, Price = 5m, Volume = 500m, Unit = Pos.Shared.BulkUnit.G, TaxCode = 'Z', TextField2Fr = \"{LongText}\" }};\n" +
          $"nuts.BarcodeAdd(\"{products.NutsBarcode}\");\nnuts.Save();\n" +
          "Console.WriteLine(\"saved \" + coffee.Id + \" \" + nuts.Id);\n");
        // both ids must be positive; the whole output is the failure message.
        Assert.True(Regex.IsMatch(output, @"saved [1-9]\d* [1-9]\d*"), output);
        // set only once the script has succeeded, so a failed attempt leaves it null and the next
        // test tries again.
        return _products = products;
      }
      finally { ProductsLock.Release(); }
    }

    /// <summary>Saves a layout as the admin editor does (JSON body); returns its id.</summary>
    async Task<int> SaveSticker(object layout)
    {
      var response = await program.Http.PostAsync("admin/api/sticker/save", Json(layout));
      var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
      // checked for null before the cast, so an answer without an id fails here with the answer
      // shown, rather than throwing.
      Assert.True(answer["Id"] != null && (int)answer["Id"] > 0, answer.ToString());
      return (int)answer["Id"];
    }

    async Task<Bitmap> Render(int idSticker, string productCode)
    {
      var response = await program.Http.GetAsync($"admin/api/sticker/render?idSticker={idSticker}&productCode={Uri.EscapeDataString(productCode)}");
      // the error answers are PNG images too; checking the type first gives a clear failure
      // instead of a Bitmap exception on a text body.
      Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
      // the stream stays open, since GDI+ needs the stream of a Bitmap for the whole life of the
      // image.
      return new Bitmap(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
    }

    static object Element(string type, int x, int y, int width, int height, int fontSize, object options = null)
    {
      // a JObject so that options can be merged in. Merge joins nested objects, so Bound = new {
      // VariableHeight = true } adds that key beside X, Y, Width and Height instead of replacing
      // them.
      var element = JObject.FromObject(new { Type = type, Bound = new { X = x, Y = y, Width = width, Height = height }, FontSize = fontSize });
      if (options != null) element.Merge(JObject.FromObject(options));
      return element;
    }

    /// <summary>The text as StickerRender draws a text element: default font Helvetica, its quality settings; top left or
    /// centred.</summary>
    static Bitmap Drawn(Size size, params (string text, float fontSize, FontStyle style, RectangleF bound, bool centre)[] texts)
    {
      // the comparison is pixel-exact, so the size, the white background and the four quality
      // settings must be those of the render; a change in smoothing alone moves the edge pixels.
      var bitmap = new Bitmap(size.Width, size.Height);
      using (var g = Graphics.FromImage(bitmap))
      {
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        foreach (var t in texts)
          g.DrawString(t.text, new Font("Helvetica", t.fontSize, t.style), Brushes.Black, t.bound,
            t.centre ? new StringFormat { Alignment = StringAlignment.Center } : null);
      }
      return bitmap;
    }

    /// <summary>Pixels of the region that differ between the two pictures.</summary>
    static int Differences(Bitmap png, Bitmap expected, Rectangle region)
    {
      // zero means identical within the region. The region must lie inside both pictures, or
      // GetPixel throws.
      var differences = 0;
      for (var y = region.Top; y < region.Bottom; y++)
        for (var x = region.Left; x < region.Right; x++)
          if (png.GetPixel(x, y).ToArgb() != expected.GetPixel(x, y).ToArgb()) differences++;
      return differences;
    }

    /// <summary>Dark pixels of the region (the drawing is black on white or transparent).</summary>
    static int Ink(Bitmap png, Rectangle region)
    {
      var ink = 0;
      for (var y = region.Top; y < region.Bottom; y++)
        for (var x = region.Left; x < region.Right; x++)
        {
          var c = png.GetPixel(x, y);
          // the alpha test leaves transparent pixels out, because a fresh Bitmap is transparent
          // black, whose brightness is 0.
          if (c.A > 128 && c.GetBrightness() < 0.5) ink++;
        }
      return ink;
    }

    static string DecodeCode128(Bitmap png, Rectangle region)
    {
      // the region is copied alone onto white, so a transparent background reads as light and only
      // one copy of a repeated sticker is decoded.
      using (var opaque = new Bitmap(region.Width, region.Height))
      {
        using (var g = Graphics.FromImage(opaque)) { g.Clear(Color.White); g.DrawImage(png, new Rectangle(0, 0, region.Width, region.Height), region, GraphicsUnit.Pixel); }
        var reader = new BarcodeReader { Options = { PossibleFormats = new[] { BarcodeFormat.CODE_128 }, TryHarder = true } };
        // null when no barcode is found, so the Assert.Equal fails with the expected code shown.
        return reader.Decode(opaque)?.Text;
      }
    }

    /// <summary>
    /// the Label's element bounds, in the sticker's own coordinates: the render starts at the
    /// corner of the bound, not at its X = 10, Y = 10.
    /// </summary>
    static readonly RectangleF NameBound = new RectangleF(5, 5, 290, 30), PriceBound = new RectangleF(5, 35, 290, 35);

    /// <summary>A name, a price and a barcode, as a shelf label has them; the bound sits 10 px in, as the default label's.</summary>
    static object Label(string name) => new {
      Name = name, Bound = new { X = 10, Y = 10, Width = 300, Height = 150 },
      Elements = new[] {
        Element("ProductName", 5, 5, 290, 30, 14, new { Align = "Center", Bold = true }),
        Element("Price", 5, 35, 290, 35, 20, new { Align = "Center", Bold = true }),
        Element("Barcode", 30, 75, 240, 70, 9),
      }
    };

    [Fact]
    public async Task StickerOfAProductShowsItsNameItsPriceAndItsBarcode()
    {
      var products = await TheProducts();
      var id = await SaveSticker(Label(Unique("Tablette")));

      using (var png = await Render(id, products.Coffee))
      using (var expected = Drawn(png.Size, ("Café moulu", 14, FontStyle.Bold, NameBound, true), ("12,99 $", 20, FontStyle.Bold, PriceBound, true)))
      {
        Assert.Equal(new Size(300, 150), png.Size);
        Assert.Equal(products.CoffeeBarcode, DecodeCode128(png, new Rectangle(0, 0, 300, 150)));
        // a blank render fails here with a plainer message than a count of differences would give.
        Assert.True(Ink(png, Rectangle.Round(NameBound)) > 100 && Ink(png, Rectangle.Round(PriceBound)) > 100, "blank where the name and the price go");
        // rows 0 to 73 hold the name (5 to 35) and the price (35 to 70); the barcode starts at row
        // 75 and is checked by decoding instead.
        Assert.Equal(0, Differences(png, expected, new Rectangle(0, 0, 300, 74)));
      }
    }

    [Fact]
    public async Task UnknownProductOrStickerGivesAnImageSayingSo()
    {
      var id = await SaveSticker(Label(Unique("Tablette")));
      var code = Unique("INCONNU");
      // the handler's error text is compared pixel for pixel, so this family, size and style must
      // stay the ones it draws with.
      var font = new Font("Sergeo UI", 12.0f, FontStyle.Bold);
      using (var png = await Render(id, code))
      using (var expected = new Bitmap(300, 150))
      {
        // drawn at 0,0 with the default graphics settings, not those of Drawn; an unknown product
        // still gets the sticker's 300 by 150.
        using (var g = Graphics.FromImage(expected)) { g.Clear(Color.White); g.DrawString("Produit '" + code + "' non trouvé", font, Brushes.Black, 0, 0); }
        Assert.Equal(new Size(300, 150), png.Size);
        Assert.True(Ink(png, new Rectangle(0, 0, 300, 20)) > 100);
        Assert.Equal(0, Differences(png, expected, new Rectangle(0, 0, 300, 150)));
      }

      // an id that no saved layout has; with no layout, the image is a fixed 300 by 100.
      using (var png = await Render(999999, code))
      using (var expected = new Bitmap(300, 100))
      {
        using (var g = Graphics.FromImage(expected)) { g.Clear(Color.White); g.DrawString("Étiquette #999999 non existante", font, Brushes.Black, 0, 0); }
        Assert.Equal(new Size(300, 100), png.Size);
        Assert.Equal(0, Differences(png, expected, new Rectangle(0, 0, 300, 100)));
      }
    }

    [Fact]
    public async Task RepeatedStickerDrawsFourCopiesOnePrintApart()
    {
      var products = await TheProducts();
      var id = await SaveSticker(new {
        Name = Unique("Quatre"), Bound = new { X = 10, Y = 10, Width = 200, Height = 100 },
        RepeatHorizontal = true, RepeatHorizontalMargin = 20, RepeatVertical = true, RepeatVerticalMargin = 10,
        Elements = new[] { Element("Price", 0, 0, 200, 30, 16), Element("Barcode", 10, 35, 180, 60, 8) }
      });

      using (var png = await Render(id, products.Coffee))
      {
        // two copies each way with their margins: 200 + 20 + 200 = 420 wide and 100 + 10 + 100 =
        // 210 high.
        Assert.Equal(new Size(420, 210), png.Size);
        // each copy starts one sticker plus its margin further on: 220 across, 110 down.
        foreach (var corner in new[] { new Point(0, 0), new Point(220, 0), new Point(0, 110), new Point(220, 110) })
        {
          using (var expected = Drawn(png.Size, ("12,99 $", 16, FontStyle.Regular, new RectangleF(corner.X, corner.Y, 200, 30), false)))
            Assert.Equal(0, Differences(png, expected, new Rectangle(corner.X, corner.Y, 200, 30)));
          // rows 30 to 99 of a copy hold its barcode (35 to 95) and nothing of the next copy.
          Assert.Equal(products.CoffeeBarcode, DecodeCode128(png, new Rectangle(corner.X, corner.Y + 30, 200, 70)));
        }
      }
    }

    [Fact]
    public async Task ElementOfASpecificTaxShowsOnlyOnProductsOfThatTax()
    {
      var products = await TheProducts();
      var id = await SaveSticker(new {
        Name = Unique("Taxe"), Bound = new { X = 0, Y = 0, Width = 200, Height = 40 },
        Elements = new[] { Element("FixedText", 0, 0, 200, 40, 12, new { Content = "Exempt", Condition = "SpecificTax", ConditionTaxCode = "Z" }) }
      });
      var region = new Rectangle(0, 0, 200, 40);

      using (var exempt = await Render(id, products.Nuts))
      using (var expected = Drawn(exempt.Size, ("Exempt", 12, FontStyle.Regular, region, false)))
        Assert.Equal(0, Differences(exempt, expected, region));
      // coffee has another tax code, so the element draws nothing at all, not a single dark pixel.
      using (var taxed = await Render(id, products.Coffee))
        Assert.Equal(0, Ink(taxed, region));
    }

    [Fact]
    public async Task StickerOfAProductSoldOffStrikesItsPriceAndShowsTheLowerOne()
    {
      var products = await TheProducts();
      // the price, the price of the day, a text shown on products on sale, the price with its rebate
      var id = await SaveSticker(new {
        Name = Unique("Rabais"), Bound = new { X = 0, Y = 0, Width = 240, Height = 100 },
        Elements = new[] {
          Element("Price", 0, 0, 240, 25, 12), Element("PriceInternet", 0, 25, 240, 25, 12),
          Element("FixedText", 0, 50, 240, 25, 12, new { Content = "Liquidation", Condition = "InPromotion" }),
          Element("Price", 0, 75, 240, 25, 12, new { DisplayRebate = true }),
        }
      });
      var all = new Rectangle(0, 0, 240, 100);

      // tea is sold off at 9,99 $. The price is struck, and the price of the day and the
      // conditional text show. The rebate row puts the struck 12,99 $ in the first 96 px (40 % of
      // 240) and 9,99 $ in the other 144.
      using (var png = await Render(id, products.Tea))
      using (var expected = Drawn(png.Size, ("12,99 $", 12, FontStyle.Strikeout, new RectangleF(0, 0, 240, 25), false),
               ("9,99 $", 12, FontStyle.Regular, new RectangleF(0, 25, 240, 25), false), ("Liquidation", 12, FontStyle.Regular, new RectangleF(0, 50, 240, 25), false),
               ("12,99 $", 12, FontStyle.Strikeout, new RectangleF(0, 75, 96, 25), false), ("9,99 $", 12, FontStyle.Regular, new RectangleF(96, 75, 144, 25), false)))
        Assert.Equal(0, Differences(png, expected, all));
      // coffee is not on sale, so the price of the day and the conditional text draw nothing, and
      // the rebate row is the plain price across the whole width.
      using (var png = await Render(id, products.Coffee))
      using (var expected = Drawn(png.Size, ("12,99 $", 12, FontStyle.Regular, new RectangleF(0, 0, 240, 25), false),
               ("12,99 $", 12, FontStyle.Regular, new RectangleF(0, 75, 240, 25), false)))
        Assert.Equal(0, Differences(png, expected, all));
    }

    /// <summary>
    /// nuts cost 5 $ for 500 g: 100 g is 1,00 $, a kilogram 10,00 $, and "None" keeps the product's
    /// own 500 g.
    /// </summary>
    [Theory]
    [InlineData("G", 100, "1,00 $ /100g")]
    [InlineData("Kg", 1, "10,00 $ /kg")]
    [InlineData("None", 0, "5,00 $ /500g")]
    public async Task PricePerUnitIsThePriceOfTheAskedQuantity(string unit, int quantity, string text)
    {
      var products = await TheProducts();
      var id = await SaveSticker(new {
        Name = Unique("Vrac"), Bound = new { X = 0, Y = 0, Width = 240, Height = 30 },
        Elements = new[] { Element("Price", 0, 0, 240, 30, 12, new { PricePerUnitDisplay = true, PricePerUnit = unit, PricePerUnitQty = quantity }) }
      });
      var region = new Rectangle(0, 0, 240, 30);

      using (var png = await Render(id, products.Nuts))
      using (var expected = Drawn(png.Size, (text, 12, FontStyle.Regular, region, false)))
        Assert.Equal(0, Differences(png, expected, region));
      // a product without a volume has no price per unit to show
      if (unit != "None")
        using (var png = await Render(id, products.Coffee))
          Assert.Equal(0, Ink(png, region));
    }

    [Fact]
    public async Task TextOfVariableHeightGrowsTheStickerToHoldIt()
    {
      var products = await TheProducts();
      // the sticker is 40 px high; the field starts at y 10 with only 20 px, too few for LongText.
      var id = await SaveSticker(new {
        Name = Unique("Texte"), Bound = new { X = 0, Y = 0, Width = 240, Height = 40 },
        Elements = new[] { Element("TextField2", 0, 10, 240, 20, 10, new { Bound = new { VariableHeight = true } }) }
      });

      using (var png = await Render(id, products.Nuts))
      {
        // the width stays and the height grows; ink below row 40 shows the text was drawn past the
        // saved height rather than cut off.
        Assert.True(png.Height > 60, "height " + png.Height);
        Assert.Equal(240, png.Width);
        Assert.True(Ink(png, new Rectangle(0, 40, 240, png.Height - 40)) > 100, "the text past the bound is cut");
      }
      // coffee has no TextField2, so nothing grows.
      using (var png = await Render(id, products.Coffee))
        Assert.Equal(new Size(240, 40), png.Size);
    }
  }
}
