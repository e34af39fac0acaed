using System;
using System.Collections.Generic;
using System.Linq;

namespace Pos.Shared
{
    /// <summary>
    /// Helpers that merge the variants of one product into a single listing and pick which variants
    /// to show.
    /// </summary>
    public static class ProductUtil
    {
        /// <summary>
        /// Drops inactive products only when the set mixes active and inactive ones; if all are
        /// active or all inactive, the input is returned unchanged. The input is enumerated twice,
        /// so a lazy sequence runs twice.
        /// </summary>
        public static IEnumerable<Product> FilterActiveIfPossible(this  IEnumerable<Product> multipleProducts)
        {
            if (multipleProducts == null)
                return null;
            int count = 0;
            int nbFalse = 0;
            foreach(Product p in multipleProducts)
            {
                if(!p.Active)
                    nbFalse++;

                count++;
            }

            if(nbFalse == 0 ||nbFalse == count)
                return multipleProducts;


            return multipleProducts.Where(p => p.Active);
        }

        /// <summary>
        /// Merges several variants into one combined product. The list must not be empty: First and
        /// Min throw on zero items.
        /// </summary>
        public static Product Combine(this IList<Product> multipleProducts)
        {
            if (multipleProducts.Count == 1)
                return multipleProducts[0];

            // The template is the cheapest in-stock variant, or the cheapest overall when none is
            // in stock (true sorts before false when descending).
            Product pFirst = multipleProducts.OrderByDescending(p => p.IsInStock(null)).ThenBy(p => p.Price).First();
            Product productEffective = pFirst.Clone<Product>();

            productEffective.SuspendEvents();
            productEffective.Db = pFirst.Db;
            productEffective.IsCombine = true;
            // The negated id tells a combined product apart from a real one; for example id 42
            // becomes -42.
            productEffective.Id = -productEffective.Id;

            productEffective.Price = multipleProducts.Min(p => p.Price);
            productEffective.PriceMax = multipleProducts.Max(p => p.Price);

            // Zero means "no liquidation price", so zeros are left out before taking the minimum.
            productEffective.PriceLiquidation = multipleProducts.Where(p => p.PriceLiquidation != 0).Select(p => p.PriceLiquidation).MinOrDefault();

            // When every variant has the same regular price but the liquidation prices differ, the
            // lowest liquidation price becomes the shown price. Example: all at 20, one at 15
            // liquidation, so Price becomes 15 and PriceLiquidation becomes 0.
            if (productEffective.Price == productEffective.PriceMax && productEffective.PriceLiquidation>0 && multipleProducts.Any(p => p.PriceLiquidation != productEffective.PriceLiquidation))
            {
                productEffective.Price = productEffective.PriceLiquidation;
                productEffective.PriceLiquidation = 0;
            }
            // MinValue marks "never visible", so it is excluded; the earliest real date wins.
            productEffective.DateFirstVisibleWeb = multipleProducts.Where(p => p.DateFirstVisibleWeb != DateTime.MinValue).Select(p => p.DateFirstVisibleWeb).MinOrDefault();
            productEffective.DateProductStar = multipleProducts.Max(p => p.DateProductStar);


            if (!string.IsNullOrWhiteSpace(productEffective.Code))
                productEffective.Code = (multipleProducts.Select(p => p.Code).ListToString()) ?? pFirst.Code;

            HashSet<int> idPictures = new HashSet<int>();

            if (productEffective.PicturesSecondary != null)
                idPictures.UnionWith(productEffective.PicturesSecondary);

            // Skips the variant used as the template, since it is already covered by the clone.
            for (int i = 0; i < multipleProducts.Count; i++)
            {
                Product p = multipleProducts[i];
                if (ReferenceEquals(p, pFirst))
                    continue;
                productEffective.AddPicture(p.PictureId);
                if (p.IdPictureMatrix != 0 && p.IdPictureMatrix != productEffective.PictureId)
                {
                    productEffective.PictureId = p.IdPictureMatrix;
                }
                if (p.PictureId != 0)
                    idPictures.Add(p.PictureId);
                if (p.PicturesSecondary != null)
                    idPictures.UnionWith(p.PicturesSecondary);

                if (p.AttributeValues != null)
                {
                    foreach (KeyValuePair<int, HashSet<ushort>> atrib in p.AttributeValues)
                    {
                        foreach (ushort idx in atrib.Value)
                        {
                            productEffective.AttributAdd(atrib.Key, idx);
                        }
                    }
                }
            }
            productEffective.PicturesSecondary = idPictures.ToList();
            // Events stay suspended until every field is set, so listeners see only the finished
            // combined product.
            productEffective.ResumeEvents();
            productEffective.ResetCaching();

            // Runs after ResetCaching so the precomputed attribute values come from the variants
            // and are not wiped.
            productEffective.CopyAttribValuePreComputed(multipleProducts);
            return productEffective;

        }

    }
}
