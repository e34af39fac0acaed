using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using ZXing;

namespace Tests
{
  [Collection("program")]
  public class ImageTests
  {
    readonly ProgramFixture program;
    public ImageTests(ProgramFixture program) { this.program = program; }

    /// <summary>
    /// The PNG is drawn on an opaque white bitmap before decoding, so its transparent parts read as
    /// white behind the bars.
    /// </summary>
    static Result Decode(byte[] png, BarcodeFormat format)
    {
      using (var bitmap = new Bitmap(new MemoryStream(png)))
      using (var opaque = new Bitmap(bitmap.Width, bitmap.Height))
      {
        using (var g = Graphics.FromImage(opaque)) { g.Clear(Color.White); g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height); }
        // TryHarder makes the reader spend more time looking, for a sturdier check.
        var reader = new BarcodeReader { Options = { PossibleFormats = new[] { format }, TryHarder = true } };
        return reader.Decode(opaque);
      }
    }

    [Fact]
    public async Task QrCodeIsAPngOfTheAskedSizeHoldingTheData()
    {
      var response = await program.Http.GetAsync("api/qrcode?data=hello&size=200");
      Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
      var png = await response.Content.ReadAsByteArrayAsync();
      using (var bitmap = new Bitmap(new MemoryStream(png)))
        Assert.Equal(new Size(200, 200), bitmap.Size);
      // Decode gives null when it finds no code; ?. turns that into a failed Equal, not an
      // exception.
      Assert.Equal("hello", Decode(png, BarcodeFormat.QR_CODE)?.Text);
    }
  

    [Theory]
    [InlineData("Prix 12.99")]
    [InlineData("0123456789")]
    public async Task BarcodeIsACode128PngThatDecodesBackToTheText(string text)
    {
      var png = await program.Http.GetByteArrayAsync("api/barcode?width=300&height=80&data=" + System.Uri.EscapeDataString(text));
      using (var bitmap = new Bitmap(new MemoryStream(png)))
        Assert.Equal(new Size(300, 80), bitmap.Size);
      Assert.Equal(text, Decode(png, BarcodeFormat.CODE_128)?.Text);
    }

    [Fact]
    public async Task BarcodeOfNoDataIsAnEmptyAnswer()
    {
      // Empty data gives an empty body, not an image.
      var response = await program.Http.GetAsync("api/barcode?data=");
      Assert.Empty(await response.Content.ReadAsByteArrayAsync());
    }
  }
}
