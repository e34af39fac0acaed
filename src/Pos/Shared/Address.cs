using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A postal address (billing or shipping) of a customer, an order or a transaction.
    /// </summary>
    [ProtoContract]
    public class Address
    {
        [ProtoMember(1)] public string Street1 { get; set; }
        [ProtoMember(2)] public string Street2 { get; set; }

        /// <summary>
        /// City.
        /// </summary>
        [ProtoMember(3)] public string Locality { get; set; }

        /// <summary>
        /// Province or state, by name and by code (QC, ON, ...).
        /// </summary>
        [ProtoMember(4)] public string Region { get; set; }
        [ProtoMember(5)] public string RegionCode { get; set; }

        [ProtoMember(6)] public string Country { get; set; }

        /// <summary>
        /// ISO code of the country (CA, US, ...).
        /// </summary>
        [ProtoMember(7)] public string CountryCode { get; set; }

        [ProtoMember(8)] public string PostalCode { get; set; }
        [ProtoMember(9)] public string Phone { get; set; }

        /// <summary>
        /// The street lines on one line.
        /// </summary>
        public string Streets => string.Join(" ", new[] { Street1, Street2 }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

        /// <summary>
        /// Nothing of the street, city and postal code is given (a country or province alone does
        /// not make an address).
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Street1) && string.IsNullOrWhiteSpace(Street2)
            && string.IsNullOrWhiteSpace(Locality) && string.IsNullOrWhiteSpace(PostalCode);

        /// <summary>
        /// In Canada; an address without country is taken as Canadian.
        /// </summary>
        public bool IsFromCanada
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(CountryCode))
                    return CountryCode.Trim().Equals("CA", StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(Country))
                    return Country.Trim().Equals("Canada", StringComparison.OrdinalIgnoreCase);
                return true;
            }
        }

        IEnumerable<string> Lines()
        {
            if (!string.IsNullOrWhiteSpace(Street1)) yield return Street1.Trim();
            if (!string.IsNullOrWhiteSpace(Street2)) yield return Street2.Trim();
            var city = string.Join(" ", new[] { Locality, RegionCode ?? Region }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            var cityLine = string.Join("  ", new[] { city, PostalCode?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (cityLine.Length > 0) yield return cityLine;
            if (!string.IsNullOrWhiteSpace(Country)) yield return Country.Trim();
        }

        /// <summary>
        /// The address on lines separated by &lt;br/&gt;, HTML-encoded.
        /// </summary>
        public string ToHtml() => string.Join("<br/>", Lines().Select(HttpUtility.HtmlEncode));

        public string ToSingleLine() => string.Join(", ", Lines());

        public override string ToString() => ToSingleLine();
    }
}
