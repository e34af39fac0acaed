using Pos.Shared;

namespace Oblelor
{
  /// <summary>
  /// Addresses of the pictures. A picture is served by the route /i/&lt;name&gt;-&lt;id&gt;.jpg (see WebSite.RouteImages),
  /// the name being only there for search engines; ?size= asks for a thumbnail. With the setting ImagesExternal the pictures
  /// are served by the central server for the company IdCompanyForImages.
  /// </summary>
  public static class PhotoExt
  {
    /// <summary>
    /// Size 0 leaves the size out (the route then serves the full picture).
    /// </summary>
    public static string GetPictureUrl(ISettings settings, int idImage, string description = null, bool absoluteUrl = false, int size = 0, ImageExtension extension = ImageExtension.Jpg)
    {
      var name = Util.CleanString(description);
      var file = (string.IsNullOrEmpty(name) ? string.Empty : name + "-") + idImage + "." + ExtensionOf(extension);
      string url;
      if (settings != null && settings.GetAsBool("ImagesExternal"))
      {
        url = $"{Settings.UrlBaseAdmin}/i/{settings.GetAsInt("IdCompanyForImages")}/{file}";
      }
      else
      {
        url = "/i/" + file;
        if (absoluteUrl && settings != null) url = settings.WebSite?.TrimEnd('/') + url;
      }
      if (size > 0) url += "?size=" + size;
      return url;
    }

    public static string GetPictureUrl(ISettings settings, int idImage, int size)
    {
      return GetPictureUrl(settings, idImage, null, false, size);
    }

    /// <summary>
    /// The address of the original picture, absolute (for feeds and srcset).
    /// </summary>
    public static string GetPictureUrlFullSize(ISettings settings, int pictureId, ImageExtension extension = ImageExtension.Jpg)
    {
      return GetPictureUrl(settings, pictureId, null, true, 0, extension);
    }

    private static string ExtensionOf(ImageExtension extension)
    {
      switch (extension)
      {
        case ImageExtension.Png: return "png";
        case ImageExtension.Gif: return "gif";
        default: return "jpg";
      }
    }
  }
}
