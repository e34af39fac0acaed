using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Square.Connect.Model
{
	/// <summary>
	/// Status code returned by the card payment processor. Can be `AUTHORIZED`, `CAPTURED`, `VOIDED`, `FAILED`.
	/// </summary>
	/// <value>Status code returned by the card payment processor. Can be `AUTHORIZED`, `CAPTURED`, `VOIDED`, `FAILED`.</value>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum TenderCardDetailsStatus
	{
		/// <summary>
		/// Here each Value equals the member name, but the converter reads and writes the
		/// EnumMember text, not the name.
		/// </summary>
		[EnumMember(Value = "AUTHORIZED")] AUTHORIZED,
		[EnumMember(Value = "CAPTURED")] CAPTURED,
		[EnumMember(Value = "VOIDED")] VOIDED,
		[EnumMember(Value = "FAILED")] FAILED
	}
}
