using Oblelor;
using Pos;
using Pos.Shared;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace WebSite
{
    /// <summary>
    /// Writes the sitemap index and the product and category sitemaps into the site root, each
    /// first to a ".tmp.xml" file that is then moved over the final name.
    /// </summary>
    public static class SitemapGenerator
    {
        static string GetSiteMapLocalPath()
        {
            return HttpContext.Current.Server.MapPath("/Sitemap.xml");
        }
        static string GetProductSiteMapLocalPath()
        {
            return HttpContext.Current.Server.MapPath("/SitemapProducts.xml");
        }
        static string GetCategorySiteMapLocalPath()
        {
            return HttpContext.Current.Server.MapPath("/SitemapCategories.xml");
        }

        public static void UpdateSiteMaps()
        {
            // With the website disabled the three sitemap files are removed instead of written;
            // File.Delete does not throw when a file is already absent.
            if (Settings.Current.DisableWebSite)
            {
                File.Delete(GetSiteMapLocalPath());
                File.Delete(GetProductSiteMapLocalPath());
                File.Delete(GetCategorySiteMapLocalPath());
                return;
            }

            WriteProductsSiteMap();
            WriteCategorySiteMap();
        }

        /// <summary>
        /// SiteMap principal, comporte le sitemap par type d'objet.
        /// </summary>
        public static void WriteSiteMap()
        {
            var fileName = GetSiteMapLocalPath();
            var webSite = Settings.Current.WebSite;
            // The index is rewritten only when missing or when it does not mention the current
            // website address, so a change of domain regenerates it.
            if (File.Exists(fileName) && File.ReadAllText(fileName).Contains(webSite, StringComparison.CurrentCultureIgnoreCase)) return;

            // Création du fichier XML
            File.WriteAllText(GetTmpFile(fileName),
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<sitemapindex xmlns=""http://www.sitemaps.org/schemas/sitemap/0.9"">
  <sitemap>
    <loc>" + webSite + @"/SitemapProducts.xml</loc>
  </sitemap>
  <sitemap>
    <loc>" + webSite + @"/SitemapCategories.xml</loc>
  </sitemap>
</sitemapindex>");

            ReplaceTmpFile(fileName);
        }

        static string GetTmpFile(string originalFile)
        {
            // For example "C:\site\Sitemap.xml" gives "C:\site\Sitemap.xml.tmp.xml".
            return originalFile + ".tmp.xml";
        }

        /// <summary>
        /// Renomme le fichier xml temporaire en nom officiel.
        /// </summary>
        static void ReplaceTmpFile(string path)
        {
            // File.Move throws if the destination exists, so the official file is deleted first;
            // between the two calls the file is briefly absent.
            if (File.Exists(path)) File.Delete(path);

            // Remplace
            File.Move(GetTmpFile(path), path);
        }

        /// <summary>
        /// SiteMap des produits visible sur le WebSite.
        /// </summary>
        public static void WriteProductsSiteMap()
        {
            // Ensures the index that points to this file exists before the product sitemap is
            // produced.
            WriteSiteMap();

            bool bilingual = Settings.Current.Bilingual;
            var webSite = Settings.Current.WebSite;

            var fileName = GetProductSiteMapLocalPath();
            // File.OpenWrite does not truncate: if a longer temporary file was left behind, its
            // tail would remain after the new content.
            using (FileStream stream = File.OpenWrite(GetTmpFile(fileName)))
            using (TextWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                writer.WriteLine(@"<urlset xmlns=""http://www.sitemaps.org/schemas/sitemap/0.9"" xmlns:xhtml=""http://www.w3.org/1999/xhtml"">");

                foreach (var p in Product.AllWebSite())
                {
                    // One url entry per language, so with two languages each product appears
                    // twice, each entry listing both alternates.
                    foreach (var lang in Translation.Langs)
                    {
                        // Ecriture de la liste dans le fichier.
                        writer.WriteLine(@"<url>");
                        writer.WriteLine(@"<loc>{0}</loc>", webSite + p.GetUrl(lang));
                        // Dates that were never set or are before 2001 are omitted rather than
                        // written as lastmod.
                        if (p.DateModified != DateTime.MinValue)
                            if (p.DateModified.Year > 2000)
                                writer.WriteLine(@"<lastmod>{0:yyyy-MM-dd}</lastmod>", p.DateModified); 

                        // The fr and en alternates are hard-coded, whatever Translation.Langs
                        // contains.
                        if (bilingual)
                        {
                            writer.WriteLine(@"<xhtml:link rel=""alternate"" hreflang=""fr"" href=""{0}"" />", webSite + p.GetUrl("fr"));
                            writer.WriteLine(@"<xhtml:link rel=""alternate"" hreflang=""en"" href=""{0}"" />", webSite + p.GetUrl("en"));
                        }

                        writer.WriteLine(@"</url>");
                    }
                }

                writer.WriteLine(@"</urlset>");
            }

            ReplaceTmpFile(fileName);
        }

        public static void WriteCategorySiteMap()
        {
            bool bilingual = Settings.Current.Bilingual;
            var webSite = Settings.Current.WebSite;

            var fileName = GetCategorySiteMapLocalPath();
            using (FileStream stream = File.OpenWrite(GetTmpFile(fileName)))
            using (TextWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>");
                writer.WriteLine(@"<urlset xmlns=""http://www.sitemaps.org/schemas/sitemap/0.9"" xmlns:xhtml=""http://www.w3.org/1999/xhtml"">");

                foreach (var p in GlobalDb.DefaultNotNull.Categories.Find())
                {
                    // Categories not visible online are skipped entirely, in every language.
                    if (p.IsVisibleOnline)
                        foreach (var lang in Translation.Langs)
                        {
                            writer.WriteLine(@"<url>");
                            writer.WriteLine(@"<loc>{0}</loc>", webSite + p.GetUrl(lang));

                            if (bilingual)
                            {
                                writer.WriteLine(@"<xhtml:link rel=""alternate"" hreflang=""fr"" href=""{0}"" />", webSite + p.GetUrl("fr"));
                                writer.WriteLine(@"<xhtml:link rel=""alternate"" hreflang=""en"" href=""{0}"" />", webSite + p.GetUrl("en"));
                            }

                            writer.WriteLine(@"</url>");
                        }
                }

                writer.WriteLine(@"</urlset>");

                writer.Close();
            }

            ReplaceTmpFile(fileName);
        }
    }
}
