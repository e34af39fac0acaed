using System;
using System.Drawing;
using System.Drawing.Printing;
using Oblelor.Database;
using Oblelor.Models;
using Pos.Shared;

namespace Oblelor.Controllers {
    class StickerController {
        public StickerController() {
        }

    }

    public static class StickerExt {
        /// <summary>
        /// Returns null without changes when any sticker already exists, so the default is created
        /// only in an empty table. Element bounds are given relative to the sticker bound.
        /// </summary>
        public static Sticker CreateDefaultSticker(DatabaseSticker db) {
            if (db.Find().Count != 0) {
                return null;
            }

            var sticker = new Sticker();

            sticker.Bound = new Sticker.Rectangle(10, 10, 190, 90);
            sticker.Name = "Étiquette 2x1";
            sticker.Elements = new Sticker.Element[3];

            sticker.Elements[0] = new Sticker.Element() { Bound = new Sticker.Rectangle(10, 0, 170, 45), Type = Sticker.Element.ElementType.Name, Align = "Center", FontSize = 10, FontSizeAuto = true, TitleIncludeBrand = true, TitleIncludeAttrib = true };
            sticker.Elements[1] = new Sticker.Element() { Bound = new Sticker.Rectangle(50, 45, 85, 20), Type = Sticker.Element.ElementType.Price, Align = "Center", FontSize = 10, DisplayRebate = true, FontSizeAuto = true };
            sticker.Elements[2] = new Sticker.Element() { 
                Bound = new Sticker.Rectangle(25, 65, 140, 20), 
                Type = Sticker.Element.ElementType.Variance, 
                Align = "Center", 
                FontSize = 8, 
                HideNumber = true
            };

            db.Upsert(sticker);

            return sticker;
        }
    }
}
