using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor.Database;
using Oblelor.Models;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor.Products
{
    /// <summary>
    /// A field the customer fills when ordering a product (dedication of a gift card, engraving,
    /// ...). An order line keeps the answers by specification id. Kept as a protobuf blob in the
    /// Specifications table.
    /// </summary>
    [ProtoContract]
    public class ProductSpecification : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.ProductSpecification;

        [ProtoMember(2)] public Bilingual Label { get; set; } = new Bilingual();

        [ProtoMember(3)] public bool IsRequired { get; set; }

        /// <summary>
        /// "Label: answer" of each non-empty answer, HTML-encoded. A specification that no longer
        /// exists shows its answer alone.
        /// </summary>
        public static List<string> SpecificationsToHtml(Dictionary<int, string> specifications, IDatabaseSpecification db)
        {
            return ToLines(specifications, db).Select(l => l.Label == null
                ? HttpUtility.HtmlEncode(l.Value)
                : "<b>" + HttpUtility.HtmlEncode(l.Label) + "</b>: " + HttpUtility.HtmlEncode(l.Value)).ToList();
        }

        /// <summary>
        /// The answers on one line each ("Label: answer"); null when there are none.
        /// </summary>
        public static string SpecificationsToString(Dictionary<int, string> specifications, IDatabaseSpecification db)
        {
            var lines = ToLines(specifications, db).Select(l => l.Label == null ? l.Value : l.Label + ": " + l.Value).ToList();
            return lines.Count == 0 ? null : string.Join("\n", lines);
        }

        static IEnumerable<(string Label, string Value)> ToLines(Dictionary<int, string> specifications, IDatabaseSpecification db)
        {
            if (specifications == null) yield break;
            foreach (var kv in specifications.OrderBy(kv => kv.Key))
            {
                if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                var spec = db?.Cache(kv.Key);
                var label = spec?.Label?.Text;
                yield return (string.IsNullOrWhiteSpace(label) ? null : label, kv.Value);
            }
        }

        public override string ToString() => Label?.Text;
    }
}
