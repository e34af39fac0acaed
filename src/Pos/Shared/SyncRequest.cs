using System.IO;
using System.Runtime.Serialization;

namespace Pos.Shared
{
	/// <summary>
	/// Field orders are protobuf field numbers shared with other devices and must stay stable.
	/// </summary>
	[DataContract]
	public class SyncRequest : Oblelor.RpcRequestOverWebSocket
	{
		[DataMember(Order = 1)]
		public long RequestFrom { get; set; }

		[DataMember(Order = 2)]
		public long RequestTo { get; set; }

		public override ObjectType ObjType => ObjectType.UpdateTableRequest;

		[DataMember(Order = 3)]
		public string Reason { get; set; }

		public static SyncRequest Deserialize(byte[] data)
		{
			return ProtoBuf.Serializer.Deserialize<SyncRequest>(new MemoryStream(data));
		}
	}
}
