using System.Collections.Generic;
using Oblelor;
using Pos.Shared;
using Pos.Shared.Rpc;

namespace WebSite.Rpc {
    public static class AttributeValueMergeUtil {
        /// <summary>
        /// Every product using the deleted value is moved to the kept value before the value is
        /// removed; any missing lookup ends the call without changes.
        /// </summary>
        public static void Process(this AttributeValueMerge data, IDatabase db) {
            var attrib = db.Attributs.Cache(data.IdAttribute);
            if (attrib==null) { return; }
            var attribValueKeep = attrib.GetValue(data.AttributeValueKeep);
            if (attribValueKeep==null) { return; }

            var attribValueDelete = attrib.GetValue(data.AttributeValueDeleted);
            if (attribValueDelete==null) { return; }

            // Loads and checks every product, saving only those that change.
            foreach (var product in Product.FindAll()) {
                if (product.IsAttributSet(attrib.Id, attribValueDelete.Id)) {
                    product.AttributSet(attrib, attribValueDelete.Id, false);
                    product.AttributSet(attrib, attribValueKeep.Id, true);
                    product.Save(null, null);
                }
            }
            
            attrib.Values?.Remove(attribValueDelete);
            attrib.Save();

        }

    }
}
