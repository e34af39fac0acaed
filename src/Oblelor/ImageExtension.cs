namespace Oblelor
{
  /// <summary>
  /// Format of an image file.
  /// </summary>
  public enum ImageExtension
  {
    Jpg,
    Png,
    Gif
  }
}
