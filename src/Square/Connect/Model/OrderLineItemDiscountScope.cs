using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Square.Connect.Model
{
	/// <summary>
	/// The scope to which an `OrderLineItemDiscount` applies.  Valid values are: - `OTHER_DISCOUNT_SCOPE` - `LINE_ITEM` - `ORDER`
	/// </summary>
	/// <value>The scope to which an `OrderLineItemDiscount` applies.  Valid values are: - `OTHER_DISCOUNT_SCOPE` - `LINE_ITEM` - `ORDER`</value>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum OrderLineItemDiscountScope
	{
		/// <summary>
		/// StringEnumConverter writes the EnumMember text, so LINEITEM goes on the wire as
		/// "LINE_ITEM"; members can be renamed, but the Value strings must stay.
		/// </summary>
		[EnumMember(Value = "OTHER_DISCOUNT_SCOPE")] OTHERDISCOUNTSCOPE,
		[EnumMember(Value = "LINE_ITEM")] LINEITEM,
		[EnumMember(Value = "ORDER")] ORDER
	}
}
