using Oblelor.Security;
using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>La base de données de Probance gère les produits (parents) et articles (enfants)</summary>
    public struct ProbanceProduitArticle
    {
        /// <summary>Ce champ sert à identifier "produit parent" quand des produits sont groupés.</summary>
        public string ProductId;

        /// <summary>Ce champ sert à identifier "article enfant" quand des produits sont groupés.</summary>
        public string ArticleId;

        /// <summary>
        /// Article id may be null for combined products.
        /// </summary>
        public ProbanceProduitArticle(string productId, string articleId = null)
        {
            ProductId = productId;
            ArticleId = articleId;
        }

        /// <summary>
        /// Maps a product to Probance ids: a lone product uses its own id twice, a grouped one uses
        /// the group hash as product id.
        /// </summary>
        public static ProbanceProduitArticle Convert(IDatabase db, Product product)
        {
            var groupByKey = product.GroupByKey;
            IList<IProduct> listProductGroup = db.Products.GetProductsSameGroup(groupByKey);
            var productId = product.Id.ToString();

            // Si le produit n'a pas de sous-produits
            if (listProductGroup == null || listProductGroup.Count <= 1)
            {
                return new ProbanceProduitArticle(productId, productId);
            }

            // Sinon le 'produit' est un produit parent regroupé depuis plusieurs produits de la base de données
            return new ProbanceProduitArticle(ProductKeyCompress(groupByKey), product.IsCombine ? null : productId);
        }

        /// <summary>
        /// The group key is hashed to MD5, so the same group always gets the same product id.
        /// </summary>
        public static string ProductKeyCompress(string groupByKey)
        {
            return UtilCrypto.ComputeMd5(groupByKey);
        }
    }
}
