using BarcodeLib;
using Oblelor;
using Oblelor.Models;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Pos.Shared
{
    /// <summary>
    /// Draws a product's price sticker onto a Graphics object. When the sticker repeats
    /// horizontally or vertically, up to four copies go onto one print.
    /// </summary>
    public class StickerRender
    {
        Graphics _g;
        readonly Sticker _s;
        int _maxHeight;
        List<ProductPrice> _productPrices;

        StringFormat _formatCurrent;
        Sticker.Element _currentElement;
        Func<RectangleF, RectangleF> _funcBoundOffset;

        public class ProductPrice
        {
            public Product Product;
            public decimal? PriceSpecified;

            public ProductPrice(Product product, decimal? priceSpecified = null)
            {
                Product = product;
                PriceSpecified = priceSpecified;
            }
        }

        public StickerRender(Sticker sticker, Product p)
        {
            _s = sticker;
            // The list is mutable and owned by this instance. PadArray appends to it.
            _productPrices = new List<ProductPrice> { new ProductPrice(p) };
        }

        public StickerRender(Sticker sticker, List<ProductPrice> productsPrice)
        {
            _s = sticker;
            // The caller's list is kept by reference, so PadArray grows the caller's list too.
            _productPrices = productsPrice;
        }

        /// <summary>
        /// Repeats the last entry until the count is a multiple of NbStickersPerPrint. Example: 3
        /// products at 2 per print become 4. An empty list throws on Last(), and a
        /// NbStickersPerPrint of zero throws on the modulo.
        /// </summary>
        public int PadArray()
        {
            while (_productPrices.Count % _s.NbStickersPerPrint != 0)
            {
                _productPrices.Add(_productPrices.Last());
            }

            return _productPrices.Count;
        }

        public int Render(Graphics graphic)
        {
            _g = graphic;

            // Padding has to come first, because the repeat branches below index up to i = 3
            // unchecked. If NbStickersPerPrint is lower than the number of copies the repeat flags
            // demand, those reads go out of range.
            PadArray();

            _maxHeight = _s.Bound.Height;
            if (_s.Elements == null)
                return _maxHeight;

            _g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            _g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            _g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            _g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            // The first copy draws at the element bounds as defined. Each later copy shifts every
            // bound through _funcBoundOffset.
            _funcBoundOffset = null;
            var i = 0;
            RenderForProductPrice(_productPrices[i++]);

            if (_s.RepeatHorizontal)
            {
                _funcBoundOffset = GetHorizontalOffsetBound;
                RenderForProductPrice(_productPrices[i++]);
            }

            if (_s.RepeatVertical)
            {
                _funcBoundOffset = GetVerticalOffsetBound;
                RenderForProductPrice(_productPrices[i++]);

                if (_s.RepeatHorizontal)
                {
                    // The fourth copy is offset both right and down.
                    _funcBoundOffset = r => GetVerticalOffsetBound(GetHorizontalOffsetBound(r));
                    RenderForProductPrice(_productPrices[i++]);
                }
            }
            // This may be taller than the sticker bound when a variable-height text field grew it.
            return _maxHeight;
        }

        void RenderForProductPrice(ProductPrice productPrice)
        {
            var product = productPrice.Product;
            // A product counts as "in liquidation" when an in-store (non-web) order finds any
            // promotion for it.
            var inLiquidation = new InternetOrder { SourceWeb = false }.GetPriceAndPromotionOf(product)?.Promotion != null;

            foreach (var element in _s.Elements)
            {
                _currentElement = element;
                if (IsConditionSkip(element, inLiquidation, product))
                    continue;
                if (element.DisplayAfter != Sticker.Element.ElementType.None)
                {
                    var elementReference = _s.Elements.FirstOrDefault(e => e.Type == element.DisplayAfter);
                    if (elementReference != null)
                    {
                        // This writes into the shared Sticker element. The moved Y persists for
                        // the following copies and for later renders.
                        element.Bound.Y = elementReference.Bound.Y + elementReference.Bound.Height;
                    }
                }

                RenderElement(productPrice, inLiquidation);
            }
        }

        /// <summary>
        /// Returns true when the element's visibility condition excludes it for this product.
        /// Unknown conditions never skip.
        /// </summary>
        public static bool IsConditionSkip(Sticker.Element element, bool inLiquidation, Product p)
        {
            switch (element.Condition)
            {
                case Sticker.Element.VisibleCondition.InPromotion:
                    if (!inLiquidation)
                        return true;
                    break;
                case Sticker.Element.VisibleCondition.HasAttributeValue:
                    {
                        var attributes = p.GetAttribValues(element.ConditionIdAttrib);
                        // A value of 0 means "any value of this attribute". The element shows
                        // whenever the attribute exists at all.
                        if (element.ConditionAttribValue != 0)
                        {
                            if (attributes == null || !attributes.Contains(element.ConditionAttribValue))
                                return true;
                        }
                        else if (attributes == null)
                            return true;
                    }
                    break;
                case Sticker.Element.VisibleCondition.SpecificTax:
                    if (p.TaxCode != element.ConditionTaxCode)
                        return true;
                    break;
            }
            return false;
        }

        void RenderElement(ProductPrice productPrice, bool inLiquidation)
        {
            if (_g == null)
                throw new OblelorException("Graphic parameter not set");

            var element = _currentElement;
            var p = productPrice.Product;
            var fnt = "Helvetica";
            if (!String.IsNullOrWhiteSpace(element.Font))
            {
                fnt = element.Font;
            }
            using var font = new Font(fnt, element.FontSize, element.Bold ? FontStyle.Bold : FontStyle.Regular);
            // Only right alignment also pushes the text to the bottom of its box. A null format
            // means top-left alignment.
            if (element.Align == "Right")
            {
                _formatCurrent = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Far };
            }
            else if (element.Align == "Center")
            {
                _formatCurrent = new StringFormat { Alignment = StringAlignment.Center };
            }
            else
            {
                _formatCurrent = null;
            }

            switch (element.Type)
            {
                case Sticker.Element.ElementType.Tax:
                    var tax = DatabaseInterface.GetTaxe(p.TaxCodeNotNull);
                    DrawString(tax?.Print, font);
                    break;

                case Sticker.Element.ElementType.CodeSupplier:
                    if (!string.IsNullOrWhiteSpace(p.CodeSupplier))
                        DrawString(p.CodeSupplier, font);
                    break;

                case Sticker.Element.ElementType.Image:
                    try
                    {
                        Image img = Images.GetPictureFullSize(element.IdImage, Oblelor.ImageExtension.Jpg);
                        if (img != null)
                        {
                            // Only Bitmaps can be made transparent, so other Image types are
                            // silently not drawn.
                            if (img is Bitmap)
                            {
                                ((Bitmap)img).MakeTransparent(Color.White);
                                DrawImage((Bitmap)img);
                            }
                        }
                    }
                    catch (System.IO.FileNotFoundException) { }
                    break;

                case Sticker.Element.ElementType.ProductName:
                    var lang = element.LangEn ? "en" : "fr";
                    var arr = new List<string>();
                    arr.Add(p.GetTitleNoExtra(lang));
                    if (element.TitleIncludeBrand)
                        arr.Insert(0, p.CategoryBrandVisible);
                    if (element.TitleIncludeAttrib)
                        arr.Add(p.GetTitleExtra(lang));
                    if (element.TitleIncludeVolume)
                        arr.Add(p.TitleBulk);
                    DrawString(String.Join(" ", arr), font);
                    break;

                case Sticker.Element.ElementType.Sku:
                    var sku = p.CodeOrBarcode;
                    if (!String.IsNullOrWhiteSpace(sku))
                        DrawString(sku, font);
                    break;

                case Sticker.Element.ElementType.FixedText:
                    DrawString(element.Content, font);
                    break;

                case Sticker.Element.ElementType.DateToday:
                    DrawString(Util.ToParsableString(DateTime.Today), font);
                    break;

                case Sticker.Element.ElementType.DateExpiration:
                    if (p.ExpirationDate != null)
                        DrawString(Util.ToParsableString(p.ExpirationDate.Value), font);
                    break;

                case Sticker.Element.ElementType.PriceUnit:
                    String priceUnit = null;
                    if (productPrice.PriceSpecified != null)
                    {
                        // With a specified price, the quantity is derived as price divided by unit
                        // price. Example: a price of 6.00 at 12.00/kg shows 0.5 kg.
                        decimal quantity = Util.SafeDivision(productPrice.PriceSpecified.Value, p.Price);
                        if (quantity > 0)
                            priceUnit = Util.ToStringWeight(quantity) + p.Unit.ToText();
                    }
                    else
                    {
                        if (p.Volume != 0)
                            priceUnit = string.Format("{0}{1}", p.Volume, p.Unit.ToText());
                    }
                    DrawString(priceUnit, font);
                    break;

                case Sticker.Element.ElementType.RootCategory:
                    var rootCat = GlobalDb.DefaultNotNull.Categories.Get(p.IdCategoryRoot);
                    DrawString(rootCat?.Title, font);
                    break;

                case Sticker.Element.ElementType.Categories:
                    DrawString(p.CategoriesSecondaryStr, font);
                    break;

                case Sticker.Element.ElementType.Category:
                    DrawString(p.CategoryStr, font);
                    break;

                case Sticker.Element.ElementType.Brand:
                    DrawString(p.CategoryBrandVisible, font);
                    break;

                case Sticker.Element.ElementType.Supplier:
                    DrawString(p.CategorySupplierStr, font);
                    break;

                case Sticker.Element.ElementType.Price:
                    RenderPrice(productPrice, element, font, inLiquidation);
                    break;

                case Sticker.Element.ElementType.PriceInternet:
                    var discountPrice = GetDiscountPriceStr(p);
                    if (discountPrice != null)
                        DrawString(discountPrice, font);
                    break;

                case Sticker.Element.ElementType.Barcode:
                    var text = p.BarcodeWithPrice(productPrice.PriceSpecified);
                    Barcode b = new Barcode(text);
                    b.Width = element.Bound.Width;
                    var height = element.Bound.Height;
                    // Five pixels are reserved under the bars for the printed number.
                    if (!element.HideNumber)
                        height -= 5;
                    b.Height = height;
                    try
                    {
                        b.Encode();
                    }
                    catch (Exception)
                    {
                        // Text the barcode library cannot encode shows as dots instead of bars.
                        DrawString(".....", font);
                        break;
                    }
                    RenderAtBound(bb => b.DrawAtPosition(_g, bb), element.Bound.ToRectangleF());
                    if (!element.HideNumber)
                    {
                        SizeF size = _g.MeasureString(text, font, element.Bound.ToRectangleF().Size);
                        // The number sits at the bottom of the bound and is centred horizontally.
                        // A white box one pixel larger on each side is painted over the bars
                        // first.
                        var textY = element.Bound.Y + element.Bound.Height - (int)size.Height;
                        var textX = (element.Bound.Width - size.Width) / 2;
                        var baseX = element.Bound.X;
                        var background = new RectangleF(baseX + textX - 1, textY - 1, size.Width + 2, size.Height + 2);
                        RenderAtBound(bb =>
                        {
                            _g.FillRectangle(Brushes.White, bb);
                        }, background);
                        DrawString(text, font, new RectangleF(baseX + textX, textY, size.Width, size.Height));
                    }
                    break;

                case Sticker.Element.ElementType.AttributValues:
                    var attribValues = p.GetAttributValuesCompleteStr(element.IdAttrib);
                    if (!string.IsNullOrWhiteSpace(attribValues))
                        DrawString(attribValues, font);
                    break;

                case Sticker.Element.ElementType.Description:
                    DrawString(element.LangEn ? Util.HtmlToString(p.DescriptionEn) : p.DescriptionText, font);
                    break;

                case Sticker.Element.ElementType.NoteInternal:
                    DrawString(p.NoteInternal, font);
                    break;

                case Sticker.Element.ElementType.NoteScreen:
                    DrawString(p.NoteScreenWithCats, font);
                    break;

                case Sticker.Element.ElementType.TextField1:
                    DrawTextField(Util.HtmlToText(p.TextField1), font);
                    break;

                case Sticker.Element.ElementType.TextField2:
                    DrawTextField(p.TextField2, font);
                    break;

                case Sticker.Element.ElementType.TextField3:
                    DrawTextField(Util.HtmlToText(p.TextField3), font);
                    break;

                case Sticker.Element.ElementType.Qrcode:
                    var urlShort = p.GetUrlShort();
                    var qrGenerator = new QRCodeGenerator();
                    // The lowest error correction level is used, which gives the least dense code
                    // for a given URL.
                    var qrCodeData = qrGenerator.CreateQrCode(urlShort, QRCodeGenerator.ECCLevel.L);
                    var qrCode = new QRCode(qrCodeData);
                    // The bitmap is drawn at 10 pixels per module, then scaled into the element
                    // bound.
                    var bmp = qrCode.GetGraphic(10);
                    bmp.MakeTransparent(Color.White);
                    RenderAtBound(bb => _g.DrawImage(bmp, bb), element.Bound.ToRectangleF());
                    break;
            }
        }

        void RenderPrice(ProductPrice productPrice, Sticker.Element element, Font font, bool inLiquidation)
        {
            var presentations = GetPricePresentation(productPrice, element, inLiquidation);
            if (presentations == null || presentations.Count == 0)
                return;

            if (presentations.Count == 1)
            {
                var presentation = presentations[0];
                DrawString(presentation.Text, presentation.GetFont(font));
                return;
            }
            var presentation1 = presentations[0];
            // With two presentations (struck-out price, then discounted price), the first takes
            // 40% of the width and the second takes the rest.
            var bound1 = new Rectangle(element.Bound.X, element.Bound.Y, (int)(element.Bound.Width * 0.4), element.Bound.Height);
            DrawString(presentation1.Text, presentation1.GetFont(font), bound1, true);

            var presentation2 = presentations[1];
            var bound2 = new Rectangle(element.Bound.X + bound1.Width, element.Bound.Y,
                element.Bound.Width - bound1.Width, element.Bound.Height);
            DrawString(presentation2.Text, presentation2.GetFont(font), bound2, true);
        }

        /// <summary>
        /// Builds the text parts of a Price element. Returns one part, two parts (old price struck
        /// out plus discounted price), or null when unit conversion yields 0. Throws for any
        /// element type other than Price.
        /// </summary>
        public List<StringWithFormat> GetPricePresentation(ProductPrice productPrice, Sticker.Element element, bool inLiquidation)
        {
            if (element.Type != Sticker.Element.ElementType.Price)
                throw new OblelorException(string.Format("Element not of type {0} ({1})", Sticker.Element.ElementType.Price, Sticker.Element.ElementType.Price));

            var p = productPrice.Product;
            var priceDisplay = p.PriceDisplay;

            // A non-zero PriceGroup replaces the display price with the best single-rebate price
            // among promotions limited to that group.
            if (element.PriceGroup != 0)
            {
                var groupPromos = from promo in Promotion.FilterByRebateSingle(DatabaseInterface.GetPromotions())
                                  where !promo.ApplyToEveryone && (promo.ApplyToGroups?.Contains(element.PriceGroup) ?? false)
                                  select promo;
                var promoDetails = p.GetBestRebate(groupPromos);
                if (promoDetails.SinglePromo != null)
                    priceDisplay = promoDetails.SinglePrice;
            }

            var presentation = new List<StringWithFormat>();
            var changeUnit = false;
            String unitAfter = null;
            var pricePerUnitQty = element.PricePerUnitQty;
            var pricePerUnit = element.PricePerUnit;

            // A specified price wins over both the group price and per-unit display.
            if (productPrice.PriceSpecified != null)
            {
                priceDisplay = productPrice.PriceSpecified.Value;
            }
            else if (element.PricePerUnitDisplay)
            {
                if (p.Volume > 0 || pricePerUnit != BulkUnit.None)
                {
                    // When the element gives no unit, the product's own volume and unit serve as
                    // the per-unit basis.
                    if (pricePerUnit == BulkUnit.None)
                    {
                        pricePerUnit = p.Unit;
                        pricePerUnitQty = p.Volume;
                    }

                    if (pricePerUnit != BulkUnit.None)
                    {
                        var convertedPrice = BulkUnitExt.Convert(priceDisplay, p.Volume, p.Unit, pricePerUnitQty, pricePerUnit);
                        if (convertedPrice != 0)
                        {
                            priceDisplay = convertedPrice;
                            // A quantity of 0 or 1 is left out of the suffix. Example: " /kg"
                            // versus " /100g".
                            var showQty = pricePerUnitQty != 1 && pricePerUnitQty != 0;
                            unitAfter = " /" + (showQty ? Util.DecimalToString(pricePerUnitQty, false) : null) + pricePerUnit.ToText();
                        }
                        else return null;
                    }
                }
            }
            // "c" formats with the current thread culture's currency.
            var priceStr = priceDisplay.ToString("c");
            var strikeout = false;

            // Rebate display is skipped when a price is specified, because that price is already
            // final.
            if (element.DisplayRebate && productPrice.PriceSpecified == null)
            {
                var discountPriceDecimal = GetDiscountPrice(productPrice.Product);
                if (discountPriceDecimal != null)
                {
                    // The discounted price is converted to the same per-unit basis as the
                    // struck-out price, so the two amounts are comparable.
                    if (changeUnit || (element.PricePerUnitDisplay && pricePerUnit != BulkUnit.None))
                        discountPriceDecimal = BulkUnitExt.Convert(discountPriceDecimal.Value, p.Volume, p.Unit, pricePerUnitQty, pricePerUnit);

                    presentation.Add(new StringWithFormat(priceStr)
                    {
                        IsStrikeout = true
                    });
                    presentation.Add(new StringWithFormat(discountPriceDecimal.Value.ToString("c") + unitAfter));
                    return presentation;
                }
            }
            else if (_s.Elements != null && _s.Elements.Any(e => e.Type == Sticker.Element.ElementType.PriceInternet) && inLiquidation)
            {
                // c'est le sticker de rabais -> on rajoute le barré sur le prix puisque c'est le prix possiblement en rabais qui s'affiche en dessous
                strikeout = true;
            }

            presentation.Add(new StringWithFormat(priceStr + unitAfter) { IsStrikeout = strikeout });
            return presentation;
        }


        public class StringWithFormat
        {
            public string Text;
            public bool IsStrikeout;

            public StringWithFormat(string text)
            {
                Text = text;
            }

            public Font GetFont(Font baseFont)
            {
                // The ternary inside is always Strikeout here. Strikeout is added to the base
                // style.
                if (IsStrikeout)
                    return new Font(baseFont, (IsStrikeout ? FontStyle.Strikeout : FontStyle.Regular) | baseFont.Style);
                return baseFont;
            }
        }

        static string GetDiscountPriceStr(Product p)
        {
            var priceDecimal = GetDiscountPrice(p);
            if (priceDecimal == null)
                return null;
            return priceDecimal.GetValueOrDefault().ToString("c");
        }

        /// <summary>
        /// Returns null when the in-store anonymous order price equals the list price, meaning
        /// there is no discount to show.
        /// </summary>
        static decimal? GetDiscountPrice(Product p)
        {
            var discountedPrice = InternetOrder.AnonymousInStoreOrder.ComputePriceOf(p);
            if (discountedPrice != p.Price)
                return discountedPrice;
            return null;
        }

        void DrawTextField(string text, Font font)
        {
            if (_g == null)
                throw new OblelorException("Graphic parameter not set");
            if (text == null)
                return;
            if (_currentElement == null)
                return;

            var b = _currentElement.Bound.ToRectangleF();
            // Variable-height fields are measured five pixels narrower than the bound, and the
            // height gets a 10-pixel margin. The new height is written back to the element and can
            // raise _maxHeight.
            if (_currentElement.Bound.VariableHeight)
            {
                b = new RectangleF(b.Location, _g.MeasureString(text, font,
                    new Size(_currentElement.Bound.Width - 5, 0), _formatCurrent));
                b.Width = _currentElement.Bound.Width;
                _currentElement.Bound.Height = (int)b.Height + 10;
                _maxHeight = Math.Max(_maxHeight, (int)b.Y + _currentElement.Bound.Height);
            }
            DrawString(text, font, b);
        }

        void DrawString(string text, Font font,
            RectangleF? bound = null, bool nowrap = false)
        {
            if (_g == null)
                throw new OblelorException("Graphic parameter not set");
            // Empty or whitespace text draws nothing, so elements with missing data leave blank
            // space.
            if (_currentElement == null || string.IsNullOrWhiteSpace(text))
                return;

            RectangleF b = bound ?? _currentElement.Bound.ToRectangleF();

            // Auto-sizing starts from size 5. With nowrap, only the width constrains the font.
            if (_currentElement.FontSizeAuto)
            {
                if (nowrap)
                {
                    font = Util.AppropriateFontNoWrap(_g, 5, (int)b.Size.Width,
                        text, font);
                }
                else
                {
                    font = Util.AppropriateFont(_g, 5, b.Size.ToSize(), text, font);
                }
            }
            RenderAtBound(bb => _g.DrawString(text, font, Brushes.Black, bb, _formatCurrent), b);

        }

        void DrawImage(Bitmap bmp)
        {
            if (_g == null)
                throw new OblelorException("Graphic parameter not set");
            if (_currentElement == null)
                return;
            RectangleF b = _currentElement.Bound.ToRectangleF();
            RenderAtBound(bound => _g.DrawImage(bmp, bound), b);
        }

        /// <summary>
        /// Every draw goes through here, so the same element layout is reused for each repeated
        /// copy.
        /// </summary>
        void RenderAtBound(Action<RectangleF> action, RectangleF bound)
        {
            if (_funcBoundOffset != null)
                bound = _funcBoundOffset(bound);
            action(bound);
        }

        /// <summary>
        /// Each horizontal copy shifts by one sticker width plus the margin. The vertical offset
        /// below uses height in the same way.
        /// </summary>
        RectangleF GetHorizontalOffsetBound(RectangleF b) =>
            new RectangleF(b.X + _s.Bound.Width + _s.RepeatHorizontalMargin, b.Y, b.Width, b.Height);

        RectangleF GetVerticalOffsetBound(RectangleF b) =>
            new RectangleF(b.X, b.Y + _s.Bound.Height + _s.RepeatVerticalMargin, b.Width, b.Height);
    }
}
