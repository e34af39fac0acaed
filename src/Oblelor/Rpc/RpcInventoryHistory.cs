using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Rpc
{
    /// <summary>
    /// The request body must still deserialize as a Nothing message, because the base class reads
    /// it before Process.
    /// </summary>
    public class RpcInventoryHistory : RpcBaseProtobuf<Nothing, InventoryHistory>
    {
        public override string HandlerPath => "rpc/inventory-history";

        public override InventoryHistory Process(Nothing input)
        {
            return InventoryHistoryExt.Load(true);
        }
    }
}
