using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pos.Shared;
using WebSite;

namespace Oblelor.Modules.Probance {
    /// <summary>
    /// Writes the product CSV and the article CSV for the marketing platform in one pass, so that
    /// each product row has its article rows.
    /// </summary>
    public class ProbanceExportArticle {
        public readonly IDatabase Db;
        readonly List<Product> _products;
        readonly InternetOrder _order;
        readonly ProbanceSettings _settings;

        public ProbanceExportArticle(IDatabase db, List<Product> products, ProbanceSettings settings) {
            Db = db;
            _products = products;
            _order = InternetOrder.AnonymousInternetOrder;
            _settings = settings;
        }

        public void GenerateFiles(Stream streamProducts, Stream streamArticles) {
            // Sets the shared culture before any row is built, since the category titles below are
            // read with Culture.Lang.
            Culture.Lang = _settings.Lang;
            var csvProduits = new CsvWriter(streamProducts);
            var csvArticles = new CsvWriter(streamArticles);
            csvProduits.Separator = ProbanceSettings.Separator;
            csvArticles.Separator = ProbanceSettings.Separator;

            // The header columns must stay in the same order as the values added by
            // AddCommonFieldBeforeAttrib plus the attribute values added after it.
            csvProduits.WriteRecords(new object[] {
                "product_id",
                "product_name",
                "product_short_desc",
                "link_url",
                "image_url",
                "release_date",
                "markdown_date",
                "price1",
                "price2",
                "price3",
                "stock",
                "category1",
                "category2",
                "category3",
                "product_string1",
                "product_string2",
                "product_string3",
                "date_last_reappro",
            });
            csvArticles.WriteRecords(new object[] {
                "article_id",
                "article_name",
                "article_short_desc",
                "link_url",
                "image_url",
                "release_date",
                "markdown_date",
                "price1",
                "price2",
                "price3",
                "stock",
                "category1",
                "category2",
                "category3",
                "article_string1",
                "article_string2",
                "article_string3",
                "article_string4",
                "article_string5",
                "article_string6",
            });

            // Ids already written, either alone or as part of a group, so that later group members
            // do not write their group a second time.
            var combinedProducts = new HashSet<int>();
            foreach (var product in _products.Where(p => (p.ToBeExported || _settings.ExportAllProducts) && p.CanBeExported)) {
                if (combinedProducts.Contains(product.Id)) continue;
                var articles = product.GetProductsSameGroup();
                // A group of two or more becomes one combined product row plus one article row per
                // member. A single product is written as both a product and an article.
                if (articles is { Count: > 1 }) {
                    var combined = ProductUtil.Combine(articles);
                    csvProduits.WriteRecords(GetProductRecords(combined));
                    foreach (var article in articles) {
                        csvArticles.WriteRecords(GetArticleRecords(article));
                        combinedProducts.Add(article.Id);
                    }
                } else {
                    csvProduits.WriteRecords(GetProductRecords(product));
                    csvArticles.WriteRecords(GetArticleRecords(product));
                    combinedProducts.Add(product.Id);
                }
            }

            csvProduits.Flush();
            csvArticles.Flush();
        }

        /// <summary>
        /// Gives 14 common values, 3 product attributes and an empty date_last_reappro column, 18
        /// values in all to match the product header.
        /// </summary>
        IList<object> GetProductRecords(Product product) {
            var lst = new List<object>();
            AddCommonFieldBeforeAttrib(product, lst);
            lst.Add(product.GetAttributValuesCompleteStr(_settings.IdAttributProduct1, _settings.Lang));
            lst.Add(product.GetAttributValuesCompleteStr(_settings.IdAttributProduct2, _settings.Lang));
            lst.Add(product.GetAttributValuesCompleteStr(_settings.IdAttributProduct3, _settings.Lang));
            lst.Add(null); // date_last_reappro
            return lst;
        }

        /// <summary>
        /// Gives 14 common values, 5 article attributes and the group key as article_string6, 20
        /// values in all to match the article header.
        /// </summary>
        IList<object> GetArticleRecords(Product article) {
            var lst = new List<object>();
            var key = article.GroupByKey;
            // An article without a group key uses its own id, the same value a lone product gets
            // as product_id.
            if (string.IsNullOrWhiteSpace(key)) key = article.Id.ToString();
            else
                key = ProbanceProduitArticle.ProductKeyCompress(key);
            AddCommonFieldBeforeAttrib(article, lst);
            lst.Add(article.GetAttributValuesCompleteStr(_settings.IdAttributArticle1, _settings.Lang));
            lst.Add(article.GetAttributValuesCompleteStr(_settings.IdAttributArticle2, _settings.Lang));
            lst.Add(article.GetAttributValuesCompleteStr(_settings.IdAttributArticle3, _settings.Lang));
            lst.Add(article.GetAttributValuesCompleteStr(_settings.IdAttributArticle4, _settings.Lang));
            lst.Add(article.GetAttributValuesCompleteStr(_settings.IdAttributArticle5, _settings.Lang));
            lst.Add(key);
            return lst;
        }

        /// <summary>
        /// Adds the 14 shared columns, from the id up to category3. Category levels 2 and 3 are the
        /// first principal categories whose parent is the level above. A missing level leaves that
        /// column and every level after it empty.
        /// </summary>
        void AddCommonFieldBeforeAttrib(Product product, List<object> lst) {
            var price = _order.GetPriceOf(product);
            var catLevel1 = Db.Categories.Get(product.IdCategoryRoot);
            Category catLevel2 = null, catLevel3 = null;
            if (catLevel1 != null) {
                catLevel2 = Db.Categories.Get(product.IdCategoriesPrincipalComplete.FirstOrDefault(i => Db.Categories.Get(i)?.IdParent == (int) catLevel1.Id));
                if (catLevel2 != null) {
                    catLevel3 = Db.Categories.Get(product.IdCategoriesPrincipalComplete.FirstOrDefault(i => Db.Categories.Get(i)?.IdParent == (int) catLevel2.Id));
                }
            }
            // A combined product is keyed by its compressed group key, which matches the key
            // written in article_string6 for its articles.
            var id = product.IsCombine ? ProbanceProduitArticle.ProductKeyCompress(product.GroupByKey) : product.Id.ToString();

            lst.AddRange(new object[] {
                id,
                Util.StringTrimMaxLengthWitEllipsis(product.Title, 255),
                Util.HtmlToString(product.Description, 255),
                Util.StringTrimMaxLength(Settings.Current.GetFullUrl(product.GetUrl()), 255),
                Util.StringTrimMaxLength(Settings.Current.GetFullUrl(product.PictureUrl), 255),
                ProbanceUtil.FormatDate(product.DateFirstVisibleWeb),
                null, // pas de date d'expiration de promotion
                ProbanceUtil.FormatAmount(product.Price),
                price != product.Price ? ProbanceUtil.FormatAmount(price) : null,
                null, // pas d'autre prix
                ProbanceUtil.FormatAmount(product.QtyAvailableOnline(_order)),
                catLevel1?.GetTitle(Culture.Lang),
                catLevel2?.GetTitle(Culture.Lang),
                catLevel3?.GetTitle(Culture.Lang),
            });
        }
    }
}
