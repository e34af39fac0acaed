using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebSite.Admin.Websockets
{
	public class WebsocketCopyImagesStatus : WebSocketBehavior
	{
		public const string Path = "/admin/ws/sync-images";

		/// <summary>
		/// Sends to every client connected at Path. This behavior handles no incoming messages.
		/// </summary>
		public static void Broadcast(IWebSocketMessageType data)
		{
			CommunicationServer
				.Current
				.Broadcast(CommunicationServer.Current.Gethost(WebsocketCopyImagesStatus.Path),
					data);
		}
	}
}
