using System;
using Oblelor;
using Oblelor.Database;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System.Text;
using WebSite;

namespace Pos.Shared
{
    public static class CategoryExt
    {
        private static readonly object _lockHasActiveProductsOrSubCategories  = new object();

        /// <summary>
        /// Lookup order: explicit image id, first of the image list, cached placeholder, then a
        /// random product picture if auto assignment is on.
        /// </summary>
        public static string GetImageUrl(this Category cat, IEnumerable<Product> products = null)
        {
            if (cat == null)
                return "/images/pos/photoNA.png";

            if (cat.ImageId != 0)
                return Product.GetUrlPicture(cat.ImageId, cat.Title);

            if (cat.Images != null && cat.Images.Any())
                return Product.GetUrlPicture(cat.Images[0], cat.Title);

            if (cat.ImagePlaceHolder != null)
                return cat.ImagePlaceHolder;

            if (!Settings.Current.GetBool("_CategoryImgAssignAuto", true))
                return "/images/pos/photoNA.png";

            try
            {
                #pragma warning disable
                if (products == null)
                    products = Product.AllWebSite().Where(p => p.IdCategoriesComplete.Contains(cat.Id));
                #pragma warning restore

                var order = SessionVariable.CurrentOrder;

                // Add random to the picked product to show different product everytime
                var product = products.OrderByDescending(p => p.IsInStock(order)).ThenBy(p => Guid.NewGuid()).FirstOrDefault();

                if (product != null)
                {
                    // The chosen picture is cached in ImagePlaceHolder so later calls return it
                    // without picking again.
                    return cat.ImagePlaceHolder = product.PictureUrlThumbnail;
                }
                return "/images/pos/photoNA.png";
            }
            catch (Exception)
            {
                return "/images/pos/photoNA.png";
            }
        }

        public static string GetUrl(this Category cat, string lang = null)
        {
            var listing = new ProductListing(cat.Db);
            if (lang != null)
                listing.Lang = lang;
            if (cat.Type == CategoryType.Brand)
            {
                listing.IdBrands = new HashSet<int>();
                listing.IdBrands.Add(cat.Id);
            }
            else
                listing.IdCategory = cat.Id;
            return listing.ToUrl();
        }

        public static string GetTypeStr(this Category cat)
        {
            switch (cat.Type)
            {
                case CategoryType.Brand:
                    return Translation.GetText("Brand");
                case CategoryType.Supplier:
                    return Translation.GetText("Supplier");
                default:
                    return Translation.GetText("Category");
            }
        }

        public static string GetBreadcrumb(this Category cat, ProductListing listing = null)
        {
            var cats = new List<string>();
            var current = cat;
            int ii = 0;

            // Walks up through parents above id 1; the counter stops after a dozen steps so a
            // parent cycle cannot loop forever.
            while (current.IdParent > 1)
            {
                current = cat.Db.Categories.Get(current.IdParent);
                bool emptyAttribute;
                var url = listing == null ? GetUrl(current) : listing.ToUrlWithCategory(current.Id, out emptyAttribute);
                // Inserting at the front keeps the root first; the current category is appended
                // last as its own link.
                cats.Insert(0, string.Format("<a itemprop='url' href=\"{1}\" nofollow><span itemprop='title'>{0}</span></a>",
                    current.Title, url));
                if (ii++ > 10)
                    break;
            }
            if (cat.Id > 1) cats.Add(cat.GetLink(true));

            var sb = new StringBuilder();
            sb.AppendFormat("<a href=\"/{0}/\"><i class=\"fa fa-home\"></i></a>", Translation.Lang);
            sb.Append(" <i class=\"fa fa-chevron-right\" aria-hidden=true></i> ");

            foreach (var c in cats)
            {
                // Each span opens nested in the previous one, so all closing tags are written
                // after the loop, one per entry.
                sb.AppendFormat("<span {0} itemscope itemtype=\"http://data-vocabulary.org/Breadcrumb\">", c == cats.First() ? "class='breadcrumb-category'" : "itemprop=child");
                sb.Append(c);
                if (c != cats.Last())
                    sb.Append(" <i class=\"fa fa-chevron-right\" aria-hidden=true></i> ");
            }
            for (int i = 0; i < cats.Count; i++)
                sb.Append("</span>");
            return sb.ToString();
        }

        public static string GetLink(this Category cat, bool includeItemProp = false)
        {
            if (cat.Type == CategoryType.Brand)
            {
                return string.Format("<a itemprop=\"brand\" itemscope itemtype=\"http://schema.org/Organization\" href=\"{1}\"><span itemprop=\"name\">{0}</span></a>",
                            cat.Title, cat.GetUrl());
            }

            if (includeItemProp)
            {
                return string.Format("<a itemprop='url' href=\"{1}\"><span itemprop='title'>{0}</span></a>",
                            cat.Title, cat.GetUrl());
            }

            return string.Format("<a href=\"{1}\"><span>{0}</span></a>",
                            cat.Title, cat.GetUrl());
        }

        public static string GetTitleWithSupplierTag(this Category cat)
        {
            string title = cat.Title;

            if (cat.Type == CategoryType.Supplier)
                title += " (" + Translation.GetText("Supplier") + ")";

            return title;
        }

        public static bool HasActiveProductsOrSubCategories(this Category cat)
        {
            // The check reads and writes shared cache fields on the category, so computation is
            // serialized.
            lock (_lockHasActiveProductsOrSubCategories)
            {
                // Recomputed when never set or when the summed product and category update stamps
                // moved past the stored one.
                if (!cat._hasActiveProductsOrSubCategories.HasValue || cat._hasActiveProductsOrSubCategoriesLastComputed < Product.LastUpdate + Category.LastUpdate)
                {
                    if (Product.AllWebSite().Any(p => p.IdCategoriesComplete.Contains(cat.Id)))
                        cat._hasActiveProductsOrSubCategories = true;
                    else if (cat.GetChildren(false).Any(c => c.WithoutProduct))
                        cat._hasActiveProductsOrSubCategories = true;
                    else
                        cat._hasActiveProductsOrSubCategories = false;
                    cat._hasActiveProductsOrSubCategoriesLastComputed = Product.LastUpdate + Category.LastUpdate;
                }
                return cat._hasActiveProductsOrSubCategories.Value;
            }
        }
    }
}
