using System.Collections.Generic;
using System.Linq;
using Oblelor;
using System.Runtime.Serialization;
using System;

namespace Pos.Shared
{
    /// <summary>
    /// One side of a family: products matched by id, by group key or by category.
    /// </summary>
    [DataContract]
    public class ProductPack
    {
        private IDatabase _db;

        public IDatabase Db
        {
            get => _db ?? GlobalDb.DefaultNotNull;
            set => _db = value;
        }


        [DataMember(Order = 1)]
        public HashSet<int> IdProducts { get; set; }
        [DataMember(Order = 2)]
        public HashSet<string> ProductKeys { get; set; }
        [DataMember(Order = 3)]
        public HashSet<int> IdCategories { get; set; }

        /// <summary>
        /// Ids of zero or less and blank keys do not count as a definition.
        /// </summary>
        public bool IsDefined
        {
            get
            {
                if (IdProducts != null && IdProducts.Any(i => i > 0))
                    return true;
                if (ProductKeys != null && ProductKeys.Any(s => !string.IsNullOrWhiteSpace(s)))
                    return true;
                if (IdCategories != null && IdCategories.Any(i => i > 0))
                    return true;

                return false;
            }
        }
        /// <summary>
        /// Matching goes by id, then by any category in the product's complete category set, then
        /// by group key; blank keys never match.
        /// </summary>
        public bool IsMatch(Product product)
        {
            if (IdProducts != null && IdProducts.Contains(product.Id))
                return true;

            if (IdCategories != null && IdCategories.Intersect(product.IdCategoriesComplete).Any())
                return true;

            if (ProductKeys != null)
            {
                string key = product.GroupByKey;
                if (!string.IsNullOrWhiteSpace(key) && ProductKeys.Contains(key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A readable summary for display. It loads each product and group, so it costs database
        /// reads. Products stop after 27 titles; keys and categories stop once the text passes 100
        /// characters.
        /// </summary>
        public override string ToString()
        {
            var res = new System.Text.StringBuilder();

            if (IdProducts != null)
            {
                int nb = 0;
                foreach (int i in IdProducts)
                {
                    Product p = DatabaseInterface.LoadProduct(i);
                    if(p != null)
                    {
                        if (res.Length > 0)
                            res.AppendLine();
                        res.Append(p.TitleFull);
                        nb++;
                        if (nb > 25)
                        {
                            res.Append("...");
                            break;
                        }
                    }
                }
            }

            if (ProductKeys != null)
            {
                foreach (string s in ProductKeys)
                {
                    if (res.Length > 0)
                        res.Append(", ");
                    res.Append(s);
                    int nb = DatabaseInterface.GetGroupOf(s)?.Count ?? 0;
                    if (nb > 1)
                        res.Append($" [{nb}]");
                    if (res.Length > 100)
                    {
                        res.Append("...");
                        break;
                    }
                }
            }

            if (IdCategories != null)
            {
                foreach (int idCategory in IdCategories)
                {
                    Category c = Db.Categories.Get(idCategory);
                    if (c != null)
                    {
                        if (res.Length > 0)
                            res.Append(", ");
                        if (c.Type == CategoryType.Brand)
                        {
                            res.Append(Translation.GetText("Brand"));
                            res.Append(": ");
                        }
                        res.Append(c.Title);
                        if (res.Length > 100)
                        {
                            res.Append("...");
                            break;
                        }
                    }
                }
            }

            return res.ToString();
        }
    }
}
