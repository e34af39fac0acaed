using System;
using System.Collections.Generic;
using System.IO;
using Oblelor;
using Pos.Shared;
using WebSite;

namespace Oblelor.Api.Web
{
    public class ApiHomePageBanners : ApiObject<Nothing, List<BannerApi>>
    {
        public ApiHomePageBanners() : base("/api/homepage/banners")
        {
        }

        public override List<BannerApi> Process(Nothing input)
        {
            var banners = Banner.Load();
            // True means French.
            var lang = Culture.IsFrench;
            var list = new List<BannerApi>();
            var uri = new Uri(Pos.Shared.Settings.Current.WebSite);
            foreach (var banner in banners)
            {
                // Resolving against the site URL gives a file name whether ImageUrl is relative or
                // absolute.
                var uriLocal = new Uri(uri, banner.ImageUrl);
                string file = Path.GetFileName(uriLocal.LocalPath);
                // The file name prefix selects the language: "fr-" shows only in French and "en-"
                // only otherwise. For example, "fr-promo.jpg" is hidden in English. Other names
                // show for every language.
                if (file.StartsWith("fr-", StringComparison.CurrentCultureIgnoreCase) && !lang)
                    continue;
                    
                if (file.StartsWith("en-", StringComparison.CurrentCultureIgnoreCase) && lang)
                    continue;

                list.Add(new BannerApi(banner
                    ));
            }

            return list;
        }
    }
    
    public class BannerApi
    {
        public string Url;
        public string UrlImage;
        public string UrlVideo;
        public string Title;
        public bool IsOpenNewTab;
        public string Content;

        public BannerApi(Banner banner)
        {
            // Blank values leave Url and Title null rather than empty.
            if(!string.IsNullOrWhiteSpace(banner.Url))
                Url = banner.Url;

            // ImageUrl fills either UrlImage or UrlVideo, never both.
            if (banner.IsImage)
            {
                UrlImage = banner.ImageUrl;
            }
            else
            {
                UrlVideo = banner.ImageUrl;
            }

            string title = banner.Title.Text;
            if (!string.IsNullOrWhiteSpace(title))
                Title = title;

            IsOpenNewTab = banner.IsOpenNewTab;
            Content = banner.RenderSingle();
        }
    }
}
