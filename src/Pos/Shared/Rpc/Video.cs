using System;
using System.Linq;
using System.Text.RegularExpressions;
using ProtoBuf;

namespace Pos.Shared.Rpc
{
    /// <summary>
    /// A video (YouTube, Vimeo, TikTok or Facebook address) shown with a product or a category.
    /// </summary>
    [ProtoContract]
    public class Video
    {
        public enum VideoType
        {
            Unknown = 0,
            YouTube,
            Vimeo,
            Tiktok,
            Facebook,
        }

        [ProtoMember(1)] public string Url { get; set; }

        public VideoType GetVideoType()
        {
            var host = GetHost();
            if (host == null) return VideoType.Unknown;
            if (host.EndsWith("youtube.com") || host.EndsWith("youtu.be")) return VideoType.YouTube;
            if (host.EndsWith("vimeo.com")) return VideoType.Vimeo;
            if (host.EndsWith("tiktok.com")) return VideoType.Tiktok;
            if (host.EndsWith("facebook.com") || host.EndsWith("fb.watch")) return VideoType.Facebook;
            return VideoType.Unknown;
        }

        /// <summary>
        /// The id of the video at its site: the v= parameter or the short link path for YouTube,
        /// the number for Vimeo and TikTok, the whole address for Facebook (its player takes it).
        /// </summary>
        public string GetVideoIdentifier()
        {
            if (string.IsNullOrWhiteSpace(Url)) return null;
            var url = Url.Trim();
            switch (GetVideoType())
            {
                case VideoType.YouTube:
                    {
                        var m = Regex.Match(url, @"[?&]v=([\w-]+)");
                        if (m.Success) return m.Groups[1].Value;
                        m = Regex.Match(url, @"(?:youtu\.be/|/embed/|/shorts/|/v/)([\w-]+)");
                        return m.Success ? m.Groups[1].Value : null;
                    }
                case VideoType.Vimeo:
                case VideoType.Tiktok:
                    {
                        var m = Regex.Match(url, @"/(\d+)(?:[/?#]|$)");
                        return m.Success ? m.Groups[1].Value : null;
                    }
                case VideoType.Facebook:
                    return Uri.EscapeDataString(url);
            }
            return null;
        }

        string GetHost()
        {
            if (string.IsNullOrWhiteSpace(Url)) return null;
            var url = Url.Trim();
            if (url.StartsWith("//")) url = "https:" + url;
            else if (!url.Contains("://")) url = "https://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : null;
        }

        public override string ToString() => Url;
    }
}
