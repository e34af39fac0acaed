/*
 * Gives each WebSocket message a Type string that identifies its kind.
 */
namespace WebSite
{
    public interface IWebSocketMessageType
    {
        string Type { get; }
    }
}
