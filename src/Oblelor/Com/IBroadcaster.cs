using Oblelor.Models;

namespace Oblelor.Com
{
    /// <summary>
    /// Sends changed and deleted objects to the connected clients.
    /// </summary>
    public interface IBroadcaster
    {
        long Broadcast(IStandardObject obj);
        void BroadcastDelete(IStandardObject element);
    }
}
