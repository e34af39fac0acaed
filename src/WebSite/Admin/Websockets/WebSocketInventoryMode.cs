using Oblelor.Database;
using Pos.Shared;
using static Pos.Shared.Settings;
using Oblelor;
using Util = Pos.Shared.Util;
using Newtonsoft.Json;
using System;
using System.Linq;
using WebSite.Reports;
using WebSocketSharp;
using WebSocketSharp.Server;
using static WebSite.Admin.Websockets.WebSocketInventoryMode;

namespace WebSite.Admin.Websockets
{
	/// <summary>
	/// The store id is read from the URL built by Path, so every connection is bound to one store.
	/// </summary>
	public class WebSocketInventoryMode : WebSocketBehavior
	{
		protected IDatabase Db { get => GlobalDb.DefaultNotNull; }

		public class MiniProductInventoryData : IWebSocketMessageType
		{
			public string Type => "Inv";
			public string T;//Title
			public decimal B;//before
			public decimal A;//after
			public decimal C;//cost
			public int Id;

			public MiniProductInventoryData(Product p, int idStore)
			{
				var inv = p.GetInventoryForStore(idStore);
				T = p.Title;
				B = inv.Qty;
				A = inv.QtyRecounted;
				Id = p.Id;
				C = p.CostTotal;
			}
		}

		public static string Path(int idStore)
		{
			return $"/websocket/inventory-mode/{idStore}";
		}

		private int GetIdStore()
		{ 
			return UtilWeb.FindNumberAfter("inventory-mode", Context.WebSocket.Url.ToString());
		}

		protected override void OnOpen()
		{
			var idStore = GetIdStore();
			SendMode(idStore);
			// The mode is sent first, so the client knows the state even when nothing else
			// follows.
			if (!Settings.Current.IsInventoryMode(idStore)) return;
						
			//Send in list product inventory store			
			var storeName = Db.Stores.StoreNameOrCompanyName(idStore);
			Send(JsonConvert.SerializeObject(new { StoreName = storeName }));					
			var products = Product.FindAll(false);
			foreach (var p in products)
			{
				if (p.Type == ProductType.InventoryProduct)
				{					
					var data = new MiniProductInventoryData(p, idStore);
					// Only products with a positive recount or non-zero stock are sent.
					if(data.A > 0 || data.B != 0)
						Send(JsonConvert.SerializeObject(data));
				}
			}
			// Tells the client that the initial list is complete.
			SendInitialSendingCompleted();
		}

		private void SendMode(int idStore)
		{
			Send(JsonConvert.SerializeObject(new WebsocketMessageInventoryMode() {
				Enable = Settings.Current.IsInventoryMode(idStore),
				IsBackStoreMode = Settings.Current.IsInventoryBackStoreMode(idStore) }));
		}

		protected override void OnMessage(MessageEventArgs e)
		{
			if (e.IsText)
			{
				var idStore = GetIdStore();
				var s = e.Data;
				var msg = JsonConvert.DeserializeObject<WebSocketServerAdmin.WebsocketMessageGeneric>(s);
				if (msg.Type == "StartInventory")
				{
					// Starting while already in inventory mode only resends the mode.
					if (Settings.Current.IsInventoryMode(idStore))
					{
						SendMode(idStore);
						return;
					}
					var products = Product.FindAll(false).Where(p => p.Type == ProductType.InventoryProduct).ToArray();
					var service = CommunicationServer.Current.GetInventoryService(idStore);
					
					foreach (var p in products)
					{
						var inv = p.GetInventoryForStore(idStore);
						// Front and back counts restart at zero. Only products that had counts are
						// saved.
						if (inv.QtyFrontStore != 0 || inv.QtyBackStore != 0)
						{
							inv.QtyFrontStore = 0;
							inv.QtyBackStore = 0;
							p.Save();
						}

						// Broadcast to every client of this store's service. The completion marker
						// goes to this client only, and the mode flag is set last.
						if(inv.Qty >0 || inv.QtyRecounted>0)
							CommunicationServer.Current.Broadcast(service, new MiniProductInventoryData(p, idStore));
					}
					SendInitialSendingCompleted();					
					Settings.Current.SetInventoryMode(idStore, true);
				}
				else if (msg.Type == "EndInventory")
				{
					EndInventoryMode(idStore, s);
				}
				else if (msg.Type == "BacksStoreMode")
				{
					// This text must match BackStoreMode.MsgType, including its spelling.
					var json = Util.DeSerializedJson<BackStoreMode>(s);
					if(json != null)
						Settings.Current.SetInventoryBackStoreMode(idStore, json.IsEnable);
				}
			}
		}

		private void SendInitialSendingCompleted()
		{
			Send(JsonConvert.SerializeObject(new {Type= "InitialSendingCompleted" }));
		}

		private void EndInventoryMode(int idStore, string strMsg)
		{
			// Ending when the store is not in inventory mode only resends the mode.
			if (!Settings.Current.IsInventoryMode(idStore))
			{
				SendMode(idStore);
				return;
			}

			var messageInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<EndInventory>(strMsg);
			if (messageInfo == null)
				throw new Exception("Invalid end of inventory message");

            // The mode is turned off before the adjustment is built.
            Settings.Current.SetInventoryMode(idStore, false);


			var tans = new Transaction();
			tans.Type = TransactionType.Adjustement;
			tans.IdStore = idStore;
			// The POS id is taken from the store's most recent order.
			tans.IdPOS = Sql.DbNullToInt(Sql.ExectScalar($"select top 1 idpos from [order] (nolock) where idStore = {idStore} order by id desc"));
			tans.Notes = "Fin du mode inventaire";
			tans.Lines = new System.Collections.Generic.List<TransactionLine>();

			var qtyBefore = new System.Collections.Generic.Dictionary<int, decimal>();
			var qtyAfter = new System.Collections.Generic.Dictionary<int, decimal>();

			var products = Product.FindAll(false);
			foreach (var p in products)
			{
				if (p.Inventories != null && p.Type == ProductType.InventoryProduct)
				{
					var invIdStore = p.GetInventoryForStore(idStore);
					// Unless ResetZeroQuantity is set, products not recounted keep their quantity
					// and get no line. Otherwise the line is Qty minus QtyRecounted, e.g. 10 and 7
					// give 3.
					if (!messageInfo.ResetZeroQuantity && invIdStore.QtyRecounted == 0)
					{
						qtyBefore[p.Id] = qtyAfter[p.Id] = invIdStore.Qty;
					}
					else
					{
						qtyBefore[p.Id] = invIdStore.Qty;
						qtyAfter[p.Id] = invIdStore.QtyRecounted;
						if (invIdStore.Qty != invIdStore.QtyRecounted)
						{
							tans.AddLine(p, invIdStore.Qty - invIdStore.QtyRecounted);
						}
					}
				}
			}
			// Report errors are only logged, so the adjustment is still saved.
			try
			{
				var workbook = WebSite.Reports.InventoryRecountReport.CreateReport(idStore, qtyBefore, qtyAfter);
				var reportGen = new Spreadsheet("inventory", Db.Stores.GetStoreName(idStore));
				workbook.SaveAs(reportGen.LocalFolder);
			}
			catch (System.Exception ex)
			{
				ExceptionLog.Log("Error while generating the inventory report", ex);
			}

			// Saved only when at least one quantity differs.
			if (tans.Lines.Count > 0)
			{
				tans.Save(true, out _);
			}
			Db.Categories.CacheFlush();
		}

		public class EndInventory : IWebSocketMessageType
		{
			/// <summary>
			/// OnMessage dispatches on this same text.
			/// </summary>
			public string Type => MsgType;

			public const string MsgType = "EndInventory";

			public bool ResetZeroQuantity;
		}

		public class BackStoreMode : IWebSocketMessageType
		{
			public string Type => MsgType;

			public const string MsgType = "BacksStoreMode";

			public bool IsEnable { get; set; }
		}

	}
}
