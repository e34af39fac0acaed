/*
 * Gives admin WebSocket behaviours a Path for registration; the import behaviour at /a prompts
 * unauthenticated clients to authenticate before passing each message on.
 */
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Oblelor.Admin.Websockets;

public abstract class AdminWebSocketBehavior : WebSocketBehavior
{
    public abstract string Path { get; }
}

public class WebSocketImportDalsaRel : AdminWebSocketBehavior
{
    public override string Path => "/a";

    protected override void OnOpen()
    {
        base.OnOpen();
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        // The prompt is sent, and the message still reaches the base handler either way.
        if (!Context.IsAuthenticated) Send("Please authenticate");
        base.OnMessage(e);
    }
}
