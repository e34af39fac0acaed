using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using Pos.Shared;
using System.Runtime.Serialization;
namespace WebSite {
  /// <summary>
  /// Chaque banner, qui est affichée par java script, contient une image qui à un Url destination, c'est le coté marketing
  /// </summary>
  [DataContract]
  public class Banner {
    [DataMember(Order = 1)]
    public string Url { get; set; }
    [DataMember(Order = 2)]
    public string ImageUrl { get; set; }
    [DataMember(Order = 3)]
    public Guid Id { get; set; }
    [DataMember(Order = 4)]
    public Bilingual Title { get; set; }
    [DataMember(Order = 5)]
    public bool IsImage { get; set; }
    [DataMember(Order = 6)]
    public bool IsOpenNewTab { get; set; }
    public string RenderSingle() {
      // Title must not be null, or rendering throws.
      var altTitle = Title.Text;
      // Url, ImageUrl and the title go into the markup as they are, without HTML encoding.
      var sb = new StringBuilder("<a href=\"" + this.Url + "\"");
      if (IsOpenNewTab) {
        sb.Append(" target=_blank");
      }
      sb.Append(">");
      // A banner that is not an image is rendered as an mp4 video.
      if (IsImage) {
        sb.Append("<img src=\"" + ImageUrl + "\" class=banner alt=\"" + altTitle + "\" title=\"" + altTitle + "\" />");
      } else {
        sb.Append("<video controls><source src=\"" + ImageUrl + "\" type=\"video/mp4\"></video>");
      }
      sb.Append("</a>");
      return sb.ToString();
    }
    /// <summary>
    /// Nothing in these files reads SettingTag.
    /// </summary>
    public const string SettingTag = "_homepageBanners";
    static List<Banner> _cache;
    const string LockBannerLoading = "LockBannerLoading";
    static string Filename {
      get {
        return HttpContext.Current.Server.MapPath("/App_Data/banners.proto");
      }
    }
    /// <summary>
    /// Produit la bande jaune.
    /// </summary>
    /// <remarks>
    /// id banners utilisé dans html/css/main.css et javascript/slide.js
    /// L'utilisation des classes pour les images viens de javascript/slide.js
    /// </remarks>
    public static string Render() {
      StringBuilder sb = new StringBuilder("<div id=banners>");
      var banners = Load();

      var uriWebSite = new Uri(Settings.Current.WebSite);

      // The file name prefix picks the language: "fr-" banners show only in French, "en-" banners
      // only otherwise, and any other name shows in both.
      var isFrench = Translation.IsFrench;
      foreach (var banner in banners) {
        var url = new Uri(uriWebSite, banner.ImageUrl);
        var filename = Path.GetFileName(url.LocalPath);
        if (!filename.StartsWith("fr-", StringComparison.CurrentCultureIgnoreCase) || isFrench) {
          // The bitwise & evaluates both sides; on booleans the result is the same as &&.
          if (!(filename.StartsWith("en-", StringComparison.CurrentCultureIgnoreCase) & isFrench)) {
            // AppendFormat treats braces in the banner markup as format items, so a "{" in a URL
            // or title throws.
            sb.AppendFormat(banner.RenderSingle());
          }
        }
      }
      sb.AppendLine("</div>");
      return sb.ToString();
    }
    /// <summary>
    /// Si on modifie les bannières, on appel Save qui mettra à jour le fichier et videra le cache
    /// </summary>
    public static List<Banner> Load() {
      // Locks on an interned string constant, which any other code locking on the same literal
      // also takes.
      lock (LockBannerLoading) {
        if (_cache == null) {
          _cache = LoadFromDisk();
        }
      }
      // Every caller shares the cached list, so changing it changes what every page renders until
      // the next Save.
      return _cache;
    }
    static List<Banner> LoadFromDisk() {
      if (!File.Exists(Filename)) {
        return new List<Banner>();
      }
      using (var f = new FileStream(Filename, FileMode.OpenOrCreate)) {
        return Serializer.Deserialize<List<Banner>>(f);
      }
    }
    /// <summary>
    /// Overwrites the file, then clears the cache so the next Load reads from disk again.
    /// </summary>
    public static void Save(List<Banner> lst) {
      using (var fs = new FileStream(Filename, FileMode.Create)) {
        Serializer.Serialize(fs, lst);
      }
      _cache = null;
    }
  }
}
