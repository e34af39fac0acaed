using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Square.Connect.Model
{
	/// <summary>
	/// The type of this `OrderLineItemTax`. Can be `UNKNOWN_TAX`, `ADDITIVE`, or `INCLUSIVE`.
	/// </summary>
	/// <value>The type of this `OrderLineItemTax`. Can be `UNKNOWN_TAX`, `ADDITIVE`, or `INCLUSIVE`.</value>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum OrderLineItemTaxType
	{
		/// <summary>
		/// Serialized by the EnumMember Value, e.g. UNKNOWNTAX as "UNKNOWN_TAX"; the member name
		/// itself never reaches JSON.
		/// </summary>
		[EnumMember(Value = "UNKNOWN_TAX")] UNKNOWNTAX,
		[EnumMember(Value = "ADDITIVE")] ADDITIVE,
		[EnumMember(Value = "INCLUSIVE")] INCLUSIVE
	}
}
