using Pos;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebSite
{
    public struct ProductSortingData
    {
        public bool IsAvailable, IsStar;
        public int IdCategory;
        public DateTime Date;
        public Product Product;

        public override string ToString()
        {
            return $"IsAvailable: {IsAvailable}. IdCategory: {IdCategory}. Date: {Date:yyyy MM dd}";
        }

        /// <summary>
        /// Order: events and pre-orders by AvailableAt, then star products, then the rest; each of
        /// the last two groups puts available items before unavailable ones.
        /// </summary>
        public static List<ProductSortingData> Sort(List<ProductSortingData> lst)
        {
            List<ProductSortingData>
                specificProduct = new List<ProductSortingData>(), //Products that need to appear first in the list and in order only. Events, PreOrder
                lstStar = new List<ProductSortingData>(), //Star products
                lstNotStar = new List<ProductSortingData>(); //Other products

            foreach (var item in lst)
            {
                if(item.Product.Type == ProductType.Event || item.Product.IsPreOrder)
                {
                    specificProduct.Add(item);
                } 
                else if (item.IsStar)
                {
                    lstStar.Add(item);
                }
                else
                {
                    lstNotStar.Add(item);
                }
            }

            // Only this group ignores availability and category and sorts by AvailableAt alone.
            specificProduct = specificProduct.OrderBy(p => p.Product.AvailableAt).ToList(); //order specific
            specificProduct.AddRange(SortLevel2(lstStar));
            specificProduct.AddRange(SortLevel2(lstNotStar));
            return specificProduct;
        }

        private static List<ProductSortingData> SortLevel2(List<ProductSortingData> lst)
        {
            List<ProductSortingData> 
                lstAvailable = new List<ProductSortingData>(lst.Where((p) => p.IsAvailable)), 
                lstNotAvailable = new List<ProductSortingData>(lst.Where((p)=> !p.IsAvailable));

            List<ProductSortingData> r = new List<ProductSortingData>(lst.Count);
            r.AddRange(RoundRobinCategory(lstAvailable));
            r.AddRange(RoundRobinCategory(lstNotAvailable));
            return r;
        }

        /// <summary>
        /// Newest first, then picks at most one product per category per pass, so categories
        /// alternate; e.g. dates A1,A2,B1 give A1,B1,A2.
        /// </summary>
        private static List<ProductSortingData> RoundRobinCategory(List<ProductSortingData> lst)
        {
            lst = lst.OrderByDescending((p) => p.Date).ToList();
            List<ProductSortingData> r = new List<ProductSortingData>(lst.Count);
            HashSet<int> idCategories = new HashSet<int>();
            while (lst.Any())
            {
                idCategories.Clear();
                for (int i = 0; i < lst.Count; i++)
                {
                    var p = lst[i];
                    if (!idCategories.Contains(p.IdCategory))
                    {
                        r.Add(p);
                        lst.RemoveAt(i);
                        idCategories.Add(p.IdCategory);
                        // Steps back after RemoveAt so the item that moved into slot i is not
                        // skipped.
                        --i;
                    }
                }
            }
            return r;
        }
    }
}
