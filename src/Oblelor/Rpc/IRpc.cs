/*
 * RPC contracts: a holder of a settable database, and typed handlers with a path and Process.
 */
namespace Oblelor.Rpc
{
    public interface IRpc
    {
        IDatabase Db { get; set; }
    }

    public interface IRpcHandler<in TParam, out TResult>
    {
        string HandlerPath { get; }

        TResult Process(TParam parameters);
    }
}
