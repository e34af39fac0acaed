using System.Collections.Generic;

namespace BarcodeLib
{
	/// <summary>
	/// Internal, so only types in this assembly can implement or use it.
	/// </summary>
	internal interface IBarcode
	{
		string Encoded_Value { get; }
		string RawData { get; }
		List<string> Errors { get; }
	}
}
