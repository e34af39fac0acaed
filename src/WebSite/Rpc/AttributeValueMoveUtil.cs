using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor;
using Pos.Shared;
using Pos.Shared.Rpc;

namespace WebSite.Rpc {
    public static class AttributeValueMoveUtil {
        public static void Process(this AttributeValueMove attrib, IDatabase db) {
            AttributValue attribValueSource;

            var attribSource  = db.Attributs.Cache(attrib.IdAttributeSource);
            if (attribSource==null) { return;}

            // A yes/no attribute has no values, so the set flag is represented as value id 1
            // titled with the attribute's own name.
            if (attribSource.IsYesOrNo) {
                attribValueSource = new AttributValue(){Id = 1, TitleFr = attribSource.NameFr, TitleEn = attribSource.NameEn};
                
            }
            else {
                attribValueSource = attribSource.GetValue(attrib.AttributeValueMoving);
                if (attribValueSource==null) { return; }
            }

            var attribDest    = db.Attributs.Cache(attrib.IdAttributeDestination);
            if (attribDest==null) { return; }

            // The destination value is matched by title, ignoring case; a new one is saved first
            // so it has an id before products point to it.
            var attribValueDest = attribDest.Values.FirstOrDefault(a => a.Title.Equals(attribValueSource.Title, StringComparison.CurrentCultureIgnoreCase));
            if (attribValueDest == null) {
                attribValueDest        = new AttributValue();
                attribValueDest.TitleFr = attribValueSource.TitleFr;
                attribValueDest.TitleEn = attribValueSource.TitleEn;
                attribDest.Values.Add(attribValueDest);
                attribDest.Save();
                
            }

            foreach (var product in Product.FindAll()) {
                if (product.IsAttributSet(attribSource.Id, attribValueSource.Id)) {
                    product.AttributSet(attribSource, attribValueSource.Id, false);
                    product.AttributSet(attribDest, attribValueDest.Id, true);
                    product.Save(null, null);
                }
            }

            // A yes/no source is deleted as a whole once its products are moved; otherwise only
            // the moved value is removed.
            if (attribSource.IsYesOrNo) {
                attribSource.Delete();
            }
            else {
                attribSource.Values.Remove(attribValueSource);
                attribSource.Save();
            }
        }
    }
}
