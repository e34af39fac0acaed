using System.Drawing;

namespace Pos.Shared
{
  /// <summary>
  /// Instance forms of the Images helpers.
  /// </summary>
  public static class ImageExt
  {
    /// <summary>
    /// See Images.CompressToJpg: null when the original (of originalImageSize bytes) is already the smallest.
    /// </summary>
    public static byte[] CompressToJpg(this Image image, int originalImageSize)
    {
      return Images.CompressToJpg(image, originalImageSize);
    }

    public static Image GetPaddedAspectRatioThumbnail(this Image image, int size, bool whiteBackground)
    {
      return Images.GetPaddedAspectRatioThumbnail(image, size, whiteBackground);
    }

    /// <summary>
    /// A square thumbnail cropped at the centre.
    /// </summary>
    public static Image GetSquareThumbnail(this Image image, int requestedSize)
    {
      return Images.GetSquareThumbnail(image, requestedSize, Images.CropPosition.Center);
    }
  }
}
