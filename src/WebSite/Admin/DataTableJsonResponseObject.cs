using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WebSite.Admin
{
	[DataContract]
	public class DataTableJsonResponseObject
	{
		/// <summary>
		/// One object array per table row, serialized under the name aaData.
		/// </summary>
		[DataMember] public List<object[]> aaData;
	}
}
