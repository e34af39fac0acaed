using Oblelor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Pos.Shared
{
    /// <summary>
    /// Builds an RSS 2.0 product feed in which each item's product fields are elements in the "g"
    /// namespace declared on the root.
    /// </summary>
    public static class FacebookCommerceExport
    {
        const string prefix = "g";
        const string xmlNamespace = "http://base.google.com/ns/1.0";
        /// <summary>
        /// The whole document is built in memory and written to the stream only at the end, so an
        /// exception on any product leaves the stream empty.
        /// </summary>
        public static void ExportProduct(IEnumerable<Product> products, StreamWriter stream, ISettings settings)
        {
            XmlDocument document = new XmlDocument();
            XmlDeclaration deleclaretion = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(deleclaretion);

            var root = document.CreateElement(string.Empty, "rss", string.Empty);
            // The prefix is declared as a plain attribute; elements created with the same prefix
            // and namespace URI later serialize as g:name without redeclaring it.
            root.SetAttribute($"xmlns:{prefix}", xmlNamespace);
            root.SetAttribute("version", "2.0");
            document.AppendChild(root);

            var channel = document.CreateElement(string.Empty, "channel", string.Empty);
            root.AppendChild(channel);

            var title = document.CreateElement(string.Empty, "title", string.Empty);
            title.AppendChild(document.CreateTextNode(settings.Name));
            channel.AppendChild(title);

            var link = document.CreateElement(string.Empty, "link", string.Empty);
            link.AppendChild(document.CreateTextNode(settings.WebSite));
            channel.AppendChild(link);

            var description = document.CreateElement(string.Empty, "description", string.Empty);
            description.AppendChild(document.CreateTextNode("Exportation Oblelor"));
            channel.AppendChild(description);

            var lang = document.CreateElement(string.Empty, "lang", string.Empty);
            lang.AppendChild(document.CreateTextNode(Translation.Lang));
            channel.AppendChild(lang);


            foreach (var product in products)
            {
                var item = document.CreateElement(string.Empty, "item", string.Empty);

                var id = document.CreateElement(prefix, "id", xmlNamespace);
                id.AppendChild(document.CreateTextNode(product.Id.ToString()));
                item.AppendChild(id);

                // The setting defaults to true when absent, so the full title is used unless the
                // flag is turned off explicitly.
                string productTitle = Util.StrToBool(settings.Get("_FluxIncludeMatrixTitle", null), true) ? product.Title : product.GetTitleNoExtra();
                item.AddNode("title", productTitle);

                var desc = document.CreateElement(prefix, "description", xmlNamespace);
                // When the HTML converts to null, the title is used as the description; invalid
                // XML characters are stripped before the text node is made.
                desc.AppendChild(document.CreateTextNode(Util.RemoveInvalidCharacterForXml(Util.HtmlToText(product.Description) ?? product.Title)));
                item.AppendChild(desc);

                // Precedence is inactive, then out of stock with ordering allowed, then pre-order,
                // then plain out of stock; an active product in stock stays "in stock".
                string stockStatus = "in stock";

                if (!product.Active)
                {
                    stockStatus = "discontinued";
                }
                else if (!product.IsInStock(null))
                {
                    if (product.CanBeAddToCartIfOutOfStock)
                    {
                        stockStatus = "available for order";
                    }
                    else if (product.IsPreOrder)
                    {
                        stockStatus = "preorder";
                    }
                    else
                    {
                        stockStatus = "out of stock";
                    }
                }

                var availability = document.CreateElement(prefix, "availability", xmlNamespace);
                availability.AppendChild(document.CreateTextNode(stockStatus));
                item.AppendChild(availability);


                var condition = document.CreateElement(prefix, "condition", xmlNamespace);
                condition.AppendChild(document.CreateTextNode("new"));
                item.AppendChild(condition);

                var price = document.CreateElement(prefix, "price", xmlNamespace);
                price.AppendChild(document.CreateTextNode(Util.AmountToString(product.Price) + "  CAD"));
                item.AppendChild(price);

                // The offer is capped at the regular price, so a sale price is emitted only when
                // the anonymous internet price is strictly lower, e.g. 19.99 against 24.99.
                decimal priceOffer = Math.Min(InternetOrder.AnonymousInternetOrder.GetPriceOf(product), product.Price);
                if (priceOffer != product.Price)
                {
                    var salePrice = document.CreateElement(prefix, "sale_price", xmlNamespace);
                    salePrice.AppendChild(document.CreateTextNode(Util.AmountToString(priceOffer) + " CAD"));
                    item.AppendChild(salePrice);
                }

                var productLink = document.CreateElement(prefix, "link", xmlNamespace);
                productLink.AppendChild(document.CreateTextNode(product.GetFullUrl()));
                item.AppendChild(productLink);

                var imageLink = document.CreateElement(prefix, "image_link", xmlNamespace);
                imageLink.AppendChild(document.CreateTextNode(PhotoExt.GetPictureUrlFullSize(settings, product.PictureId)));
                item.AppendChild(imageLink);

                string brand = product.CategoryBrandStr;
                if (string.IsNullOrWhiteSpace(brand))
                {
                    // Products with no brand category get the literal "gtin" as their brand rather
                    // than an empty element.
                    brand = "gtin";
                }

                var brandElement = document.CreateElement(prefix, "brand", xmlNamespace);
                brandElement.AppendChild(document.CreateTextNode(brand));
                item.AppendChild(brandElement);

                if (!string.IsNullOrWhiteSpace(product.BarCode))
                {
                    var gtin = document.CreateElement(prefix, "gtin", xmlNamespace);
                    gtin.AppendChild(document.CreateTextNode(product.BarCode));
                    item.AppendChild(gtin);
                }
                var inventory = document.CreateElement(prefix, "inventory", xmlNamespace);
                // The online quantity is truncated toward zero by the cast, so 3.7 becomes 3 and
                // -0.5 becomes 0.
                inventory.AppendChild(document.CreateTextNode(((int)product.QtyAvailableOnline()).ToString()));
                item.AppendChild(inventory);

                int taxonomy = product.Taxonomy;
                // A taxonomy of 0 means none and produces no category element.
                if (taxonomy != 0)
                {
                    var taxonomyElement = document.CreateElement(prefix, "google_product_category", xmlNamespace);
                    taxonomyElement.AppendChild(document.CreateTextNode(taxonomy.ToString()));
                    item.AppendChild(taxonomyElement);
                }

                if (product.IdCategoryDefault != 0)
                {
                    StringBuilder b = new StringBuilder();
                    int idCategory = product.IdCategoryDefault;
                    // Walks from the default category up through parents, prepending each title,
                    // so the path reads root-first, e.g. "Clothing > Shirts > Polo". Category 1 is
                    // the top and is never included.
                    while (idCategory != 1)
                    {
                        var cat = GlobalDb.DefaultNotNull.Categories.Get(idCategory);
                        // A missing category ends the walk, keeping the partial path collected so
                        // far.
                        if (cat == null || cat.Id == 1)
                        {
                            break;
                        }
                        if (b.Length > 0)
                        {
                            b.Insert(0, " > ");
                        }
                        b.Insert(0, cat.Title);
                        idCategory = cat.IdParent;
                        // The 500-character cap also stops the walk on a parent cycle, which would
                        // otherwise never reach category 1.
                        if (b.Length > 500)
                        {
                            break;
                        }
                    }

                    var categoryType = document.CreateElement(prefix, "product_type", xmlNamespace);
                    categoryType.AppendChild(document.CreateTextNode(b.ToString()));
                    item.AppendChild(categoryType);
                }


                string groupByKey = product.GroupByKey;
                // Variant attributes are written only for products belonging to a group, keyed by
                // the same group value.
                if (!string.IsNullOrWhiteSpace(groupByKey))
                {
                    var idGroup = document.CreateElement(prefix, "item_group_id", xmlNamespace);
                    idGroup.AppendChild(document.CreateTextNode(groupByKey));
                    item.AppendChild(idGroup);

                    AddAttributes(item, product);
                }

                channel.AppendChild(item);
            }

            document.Save(stream);
        }
        /// <summary>
        /// Adds a namespaced child element holding the text to the item, using the item's own
        /// document.
        /// </summary>
        static void AddNode(this XmlElement item, string label, string text)
        {
            XmlDocument document = item.OwnerDocument;
            var xmlElement = document.CreateElement(prefix, label, xmlNamespace);
            xmlElement.AppendChild(document.CreateTextNode(text));
            item.AppendChild(xmlElement);
        }

        /// <summary>
        /// Only matrix attributes are emitted; any attribute whose name matches none of the keyword
        /// lists falls back to "material".
        /// </summary>
        static void AddAttributes(XmlElement item, Product product)
        {
            var databaseAttribut = product.Db.Attributs;
            foreach (var attribValue in product.AttribsValuesComplete())
            {
                var attribut = databaseAttribut.Cache(attribValue.Key);
                if (attribut != null && attribut.IsMatrix)
                {
                    string label = "material";
                    // The checks run in order, so a name matching both a size and a colour keyword
                    // becomes "size".
                    if (IsSize(attribut))
                    {
                        label = "size";
                    }
                    else if (IsColor(attribut))
                    {
                        label = "color";
                    }
                    else if (IsPattern(attribut))
                    {
                        label = "pattern";
                    }

                    item.AddNode(label, product.GetAttributValuesStr(attribValue.Key));
                }
            }

        }

        private static bool IsColor(Attribut attribut)
        {
            return IsAttribNameContain(attribut, "color", "couleur");
        }
        private static bool IsPattern(Oblelor.Attribut attrib)
        {
            return IsAttribNameContain(attrib, "pattern", "motif");
        }

        private static bool IsSize(Attribut attrib)
        {
            return IsAttribNameContain(attrib, "size", "taille", "grandeur", "format");
        }

        /// <summary>
        /// Matches case-insensitively by substring in the French or English name; a null name is
        /// skipped rather than treated as no match for the other language.
        /// </summary>
        private static bool IsAttribNameContain(Attribut attrib, params string[] keywords)
        {
            foreach (var keyword in keywords)
            {
                if (attrib.NameFr != null && Util.Contains(attrib.NameFr, keyword, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                if (attrib.NameEn != null && Util.Contains(attrib.NameEn, keyword, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
