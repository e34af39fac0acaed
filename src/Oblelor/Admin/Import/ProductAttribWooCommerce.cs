using System.Collections;
using System.Collections.Generic;
using Core.Tools;

namespace Oblelor.Admin.Import
{
    public class ProductAttribWooCommerce
    {
        public string AttribName;
        public string AttribValue { get; set; }
        public bool IsVariation;

        public ProductAttribWooCommerce(string name)
        {
            AttribName = name;
        }

        /// <summary>
        /// Returns null for null input or for text that does not deserialize to a hashtable.
        /// Entries with a blank name or without a hashtable value are dropped.
        /// </summary>
        public static List<ProductAttribWooCommerce> MetaValueToAttrib(string metaValue)
        {
            if (metaValue == null)
            {
                return null;
            }

            var ht = (Hashtable)new PhpArraySerializer().Deserialize(metaValue);
            if (ht == null)
            {
                return null; // Not a correct format ?
            }

            var attribs = new List<ProductAttribWooCommerce>();
            foreach (DictionaryEntry element in ht)
            {
                var attribName = (string)element.Key;
                if (!string.IsNullOrWhiteSpace(attribName))
                {
                    var attrib = new ProductAttribWooCommerce(attribName);
                    var value = (Hashtable)element.Value;
                    if (value != null)
                    {
                        // This throws when "is_variation" is absent; only an integer 1 marks a
                        // variation.
                        if (value["is_variation"].Equals(1))
                        {
                            attrib.IsVariation = true;
                        }

                        attrib.AttribValue = (string)value["value"];
                        attribs.Add(attrib);
                    }
                }
            }

            return attribs;
        }

        public override string ToString()
        {
            return AttribName + ":" + AttribValue;
        }
    }
}
