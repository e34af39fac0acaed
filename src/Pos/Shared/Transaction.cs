using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using Oblelor;
using Oblelor.Database;
using Oblelor.Email;
using Oblelor.Models;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite;
using WebSite.Admin.Websockets;

namespace Pos.Shared
{
	[DataContract]
	public class Transaction: IProtoBufSerializable, ISerialized, IType, IStandardObject
	{
		public const char DefautTaxQuebec = 'S';
		public const char DefautTaxProduct = 'S';
		public static char DefautTax = 'S';
        public const char NoTax = 'Z';

		private const int NoLimit = -1;
		private const int MaxValueAccepted = 1000000000;
		private const int ExtVersionCurrent = 3;

		private IDatabase _db;
		private Settings _settingsWeb = Pos.Shared.Settings.Current;

		public const string PrefixBarcode = "trans";

		/// <summary>	
		/// Used for qunieu in general report
		/// </summary>
		[DataMember(Order = 51)]
		public HashSet<int> IdProductsReInventoring;

		[DataMember(Order = 100)]
        public bool DebugSettingPointsEnable {get;set; }

		[DataMember(Order = 101)]
        public bool DebugSettingPointsNotGivenIfPaiementWithPoints {get;set; }

		[DataMember(Order = 102)]
        public int DebugNbPointsCalculated {get;set; }

		[DataMember(Order = 103)]
        public int DebugPointsNotEligiable { get; set; }

		[DataMember(Order = 104)]
        public bool DebugCanHavePoint {get;set; }

		[DataMember(Order = 105)]
        public List<int> DebugPointsCountedHistory { get; set; }

		[DataMember(Order = 112, EmitDefaultValue = false)]
        public bool IsRestockFromATransfer;

		[DataMember(Order = 200)]
        public Extra Ext = new Extra();

		public Transaction()
		{
			TypeInt = (int)TransactionType.Sales;
			TaxCode = DefautTax;
			Payment = new Payments();
			Lines = new List<TransactionLine>();
		}

		public IDatabase Db
		{
			get { return _db ?? GlobalDb.DefaultNotNull; }
			set { _db = value; }
		}

		public ISettings Settings
		{
			get { return Db.Settings; }
		}

		#region Class to Save to DB

		// nécessaire d'avoir un Id. ça ne peut être relatif à la base de données car il faut récupérer les 
		// id des factures d'autre emplacement par exemple
		[DataMember(Order = 1)]
		public int Id { get; set; }

        [DataMember(Order = 2)]
		public int IdCustomer { get; set; }

        [DataMember(Order = 3)]
		public int IdPOS { get; set; }

        [DataMember(Order = 4)]
		public int IdStore { get; set; }

        [DataMember(Order = 5)]
		public int IdStoreTransferTo { get; set; }

        [DataMember(Order = 7)]
		public Guid IdCommit { get; set; }

        [DataMember(Order = 8)]
		public int TypeInt { get; set; }

		public TransactionType Type
		{
			get { return (TransactionType) TypeInt; }
			set { TypeInt = (int) value; }
		}

		[DataMember(Order = 9)]
		public string Notes { get; set; }
        
		[DataMember(Order = 10)]
		public char TaxCode { get; set; }

		[DataMember(Order = 11)]
		public int IdInternetOrder { get; set; }
        
		[DataMember(Order = 12)]
		public decimal ShippingCost { get; set; }

		[DataMember(Order = 61)]
		public decimal PreparationFee { get; set; }

		[DataMember(Order = 62)]
		public decimal GlobalDiscount { get; set; }

		[DataMember(Order = 63)]
		public decimal AmountPayWithPoints { get; set; }

		[DataMember(Order = 65)]
		public DeliveryOption DeliveryOption { get; set; }

		[DataMember(Order = 13)]
		public string ShippingTracking { get; set; }

		public string AdjustmentReason
		{
			get {return AdjustementCategory ?? ShippingTracking;}
		}

		public string ShippingTrackingUrl
		{
			get
			{
				// ne pas enregistrer cela, la méthode pour générer dépend de comment c est géré dans notre système
				if (Type != TransactionType.Sales || string.IsNullOrWhiteSpace(ShippingTracking)) return null;
				string t = ShippingTracking;
				// The tracking number is cut to 16 characters before it goes into the tracking
				// URL.
				if (t.Length > 16) t = t.Substring(0, 16);
				return
					$"http://www.canadapost.ca/cpotools/apps/track/personal/findByTrackNumber?trackingNumber={t}&LOCALE=fr";
			}
		}

		[DataMember(Order = 15)]
		public DateTime DateCreated { get; set; }

        [DataMember(Order = 18)]
		public string Employee { get; set; }

        [DataMember(Order = 109)]
		public string BilledBy { get; set; }

        [DataMember(Order = 50)]
		public int StampsBalanceBefore { get; set; }

        [DataMember(Order = 20)]
		public int Stamps { get; set; }
        
		[DataMember(Order = 21)]
		public int StampsUsed { get; set; }
        
		[DataMember(Order = 24)]
		public decimal Tax1 { get; set; }
        
		[DataMember(Order = 25)]
		public decimal Tax2 { get; set; }
        
        [DataMember(Order = 26)]
		public decimal Total { get; set; }

        [DataMember(Order = 28)]
		public decimal CostTotal { get; set; }

        [DataMember(Order = 30)]
		public Payments Payment { get; set; }

        [DataMember(Order = 40)]
		public List<TransactionLine> Lines { get; set; }

        [DataMember(Order = 42)]
		public bool IsWeb { get; set; }

        [DataMember(Order = 43)]
		public string Source { get; set; }

        [DataMember(Order = 44)]
		public bool VirtualInvoice { get; set; }

        [DataMember(Order = 45)]
		public int IdReferrer { get; set; }

        [DataMember(Order = 46)]
		public bool ShipSticker { get; set; }

		/// <summary>
		/// See also: ShippingTracking
		/// Reason if this transaction is an adjustement
		/// </summary>
		[DataMember(Order = 48)]
		public string AdjustementCategory { get; set; }

        [DataMember(Order = 49)]
		public bool RemoveQtyOrdered { get; set; }

		/// <summary>
		/// Utilisé pour sommaire de produits inventaire (suggestion d'achat fournisseur)
		/// </summary>
		[DataMember(Order = 106)]
		public SupplierOrder SupplierOrderToAdd { get; set; }

		/// <summary>
		/// Utilisé pour incrémenter les quantités des commandes fournisseur pour reStock
		/// </summary>
		[DataMember(Order = 108)]
		public int[] SupplierOrdersToUpdate { get; set; }

		/// <summary>	
		/// Utilisé pour le log des transactions du PDV.
		/// </summary>
		[DataMember(Order = 110)]
		public decimal CreditNoteBefore { get; set; }

		[DataMember(Order = 111)]
		public string CashierName { get; set; }

		[DataMember(Order = 99)]
		public bool IsDeleted { get; set; }

        #endregion

        #region Complex attribute

        public string Lang
		{
			get { return Customer?.Lang ?? Db.Stores.Get(IdStore)?.Lang ?? Translation.Lang; }
		}

		public string Barcode
		{
			get { return $"{PrefixBarcode}{Id}"; }
		}

		/// <summary>
		/// return the save employee, but if the serialized format was not a list, return employee as is.
		/// </summary>
		public string ServedByEmployeeBy
		{
			get
			{
				var list = ParseEmployeeAmounts();
				return list == null ? Employee : string.Join(", ", list.Select(ea => ea.Employee));
			}
		}


		public List<EmployeeAmount> ParseEmployeeAmounts()
		{
			if (string.IsNullOrWhiteSpace(Employee)) return null;
			// Values not starting with "[" are a plain name. They are wrapped as one entry holding
			// all of NetSales and NbItems.
			if (!Employee.StartsWith("["))
			{
				// old format
				return new List<EmployeeAmount>() {new EmployeeAmount() {Employee = Employee, Amount = NetSales, NbItems = NbItems}};
			}
			try
			{
				var list = JsonConvert.DeserializeObject<List<EmployeeAmount>>(Employee);
				// fix bug in old cart where, if items had an employee asscoiated, the NbItems was not set.
				if (list != null)
				{
					foreach (EmployeeAmount e in list)
					{
						// Only the first entry with NbItems 0 receives the transaction's total
						// item count.
						if (e.NbItems == 0)
						{
							// in this case, only 1, will accur, we don't overwright nb item for each EmployeeAmount item
							e.NbItems = NbItems;
							break;
						}
					}
				}

				return list;
			}
			catch (Exception ex)
			{
				ExceptionLog.Log(
					$"Trans #{Id} Error in transaction employee amount",
					ex);
				return null;
			}
		}

		public string GetWebUrl(bool visibleByTheCustomer)
		{
			return Util.GetWebUrl(Id, true) + (visibleByTheCustomer ? $"&{QueryStringVisibleByCustomer}=true" : null);
		}

		public decimal SubTotalItem
		{
			get
			{
				// Points paid and the global discount are taken off the sum of line subtotals.
				return Lines.Sum(l => l.SubTotal) - GlobalDiscount - AmountPayWithPoints;
			}
		}

		public decimal SubTotal
		{
			get { return SubTotalItem + PreparationFee + ShippingCost; }
		}

		public decimal Discount
		{
			get
			{
				decimal dis = 0;
				foreach (var l in Lines)
				{
					dis += l.Discount;
				}
				return dis;
			}
		}
		#endregion

		public DeliveryInfo GetDeliveryInfo()
		{
			var c = new DeliveryInfo();
			c.DeliveryOption = DeliveryOption;
			switch (DeliveryOption)
			{
				case DeliveryOption.DropLocation: c.Text = Translation.GetText("DropLocation") + " " + Ext.DropLocation; break;
				case DeliveryOption.InStore: c.Text = Translation.GetText("PickupInStore"); break;
				case DeliveryOption.Carrier: c.Text = Translation.GetText("Carrier"); break;
				case DeliveryOption.CartLocalDelivery: c.Text = Translation.GetText("CartLocalDelivery"); break;
				case DeliveryOption.ShipByMail: c.Text = Translation.GetText("ShipByMail"); break;
			}
			return c;
		}

		#region Cache binaire

		public byte[] Serialized()
		{
			var stream = new MemoryStream();
			ProtoBuf.Serializer.Serialize(stream, this);
			return stream.ToArray();

		}
		public ObjectType ObjType
		{
			get { return ObjectType.Transaction; }
		}

		#endregion


		public int NbItems
		{
			get 
			{
				// on utilise des fois la propriété pour filter les transactions par nombre d'items (ex: jardinage)
				// mais ne on peut pas toujours charger le order line
				int i = Ext.NbItems;
				// Ext.NbItems of 0 means it was never computed, so the count falls back to Lines.
				// Lines may be empty if they were not loaded.
				if (i == 0)
				{
					i = Lines.Sum(l => GetNbItems(l));
				}
				return i;
			}
		}
		
		public int GetNbItems(TransactionLine line)
		{
			if(line.ProductCode == "DepotSecurite")
			{
				// sinon sa affecte les statistiques par marque etc, exemple: relevé des cheques clients retournés.
				return 0;
			}
			decimal q = GetQtyDisplay(line);
			// Returns and restock reversals count as zero items.
			if (q <= 0) return 0;
			var p = line.Product;
			if (p != null)
			{
				// A product sold by weight counts as one item whatever its weight. Otherwise the
				// count is rounded up, so 2.5 gives 3.
				if (p.SaleByWeight) return 1;
				if (!p.IsTangible) return 0;
			}
			return (int)Math.Ceiling(q);
		}

		public decimal GetQtyDisplay(TransactionLine line)
		{
			// ReStock quantities are stored negative, so they are negated for display. Intangible
			// products show 0.
			return (line.Product?.IsTangible ?? true) ? Type == TransactionType.ReStock ? -line.Qty : line.Qty : 0;
		}

		public bool IsSecurityDepositOnly
		{
			// True only when a deposit was sold and it equals the whole total.
			get { return Ext.SecurityDepositSold == Total && Ext.SecurityDepositSold > 0; }
		}

		public decimal NetSales
		{
			get
			{
				// Relies on Ext having been calculated. An uncomputed Ext gives 0 before the
				// adjustments.
				return Ext.SubTotalItemNoGiftCardNoSecurityDeposit
						// enlever les points de fidélité utilisé en $
						- AmountPayWithPoints
						// remove les escomptes appliqués à la facture
						- GlobalDiscount 
						+ PreparationFee
						+ ShippingCost;
			}
		}

		public bool IsSalesOrInvoice
		{
			get { return Type == TransactionType.Sales || Type == TransactionType.Invoice; }
		}

		public static Transaction Deserialize(byte[] data)
		{
			var ms = new MemoryStream(data);
			return ProtoBuf.Serializer.Deserialize<Transaction>(ms);
		}

		public bool HasSpecificShippingAddress
		{
			get { return Ext?.HasShippingAddress == true; }
		}

		public Address GetShippingAddress()
		{
			if (DeliveryOption == DeliveryOption.None || DeliveryOption == DeliveryOption.InStore || DeliveryOption == DeliveryOption.DropLocation)
			{
				// à préciser que c'est pour l'emballage.
				return null;
			}
			// A null HasShippingAddress means the flag was never recorded, so the customer's own
			// address is used instead.
			if (Ext?.HasShippingAddress != null )
			{
				return Ext.HasShippingAddress == true ? Ext.ShippingAddress : null;
			}
			else
			{
				// for transaction before 2017-10-11
				var cu = Db.Customers.Get(IdCustomer);
				return cu != null ? cu.IsShipAddressDifferent ? cu.GetShippingAddress() : cu.GetBillingAddress() : null;
			}
		}

		/// <summary>
		/// Calculates employee mixed up value.
		/// </summary>
		public void CalculateEmployeeMixedUpValue()
		{
			var emps = new Dictionary<string, EmployeeAmount>();
			// Gift-card and security-deposit lines are left out of employee sales. Lines with no
			// employee are skipped.
			foreach (var l in Lines.Where(l => l.ProductCode != "CertificatCadeau" && l.ProductCode != "DepotSecurite"))
			{
				if (l.Employee == null) continue;
				EmployeeAmount ev;
				if (!emps.TryGetValue(l.Employee, out ev))
				{
					ev = new EmployeeAmount();
					ev.Employee = l.Employee;
					emps[l.Employee] = ev;
				}
				ev.Amount += l.SubTotal;
			}
			// Entries are stored as JSON sorted by amount, highest first. ParseEmployeeAmounts
			// reads this format back.
			Employee = JsonConvert.SerializeObject(emps.Values.OrderByDescending(ev => ev.Amount));
		}
		public Customer Customer
		{
			get { return Db.Customers.Get(IdCustomer); }
		}

		public const string QueryStringVisibleByCustomer = "highlight";

		public string IdStr { get { return Id.ToString(); } }

		public Oblelor.Store Store { get { return Db.Stores.Get(IdStore); } }

		public Transaction(int id)
		{
			using (SqlConnection cn = Sql.GetConnection())
			{
				try
				{
					using (SqlCommand cmd = new SqlCommand($"select * from {TableName} (nolock) where id = {id}", cn))
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						if (dr.Read())
						{
							Hydrate(dr);
						}
						else
						{
							throw new ArgumentException($"Cannot found transaction {id}", nameof(id));
						}
					}
				}
				catch (Exception ex)
				{
					ExceptionLog.Log("error while loading transaction " + id, ex);
					throw;
				}
				// Lines is reset after Hydrate. Call LoadLines to fill it.
				Lines = new List<TransactionLine>();
			}
		}

		public const string TableName = "[order]";

		public void Hydrate(SqlDataReader dr)
		{
			Id = (int)dr["id"];
			IdCustomer = Sql.DbNullToInt(dr["IdCustomer"]);
			IdPOS = (int)dr["IdPOS"];
			IdStore = (int)dr["IdStore"];
			IdStoreTransferTo = Sql.DbNullToInt(dr["IdStoreTransferTo"]);
			IdCommit = Sql.DbNullToGuid(dr["IdCommit"]);
			Total = (Decimal)dr["Amount"];
			TypeInt = (int)dr["Type"];
			Notes = Sql.DbNullToString(dr["Note"]);
			// TaxCode keeps only the first character of the column. An empty string would throw
			// here.
			TaxCode = ((string)dr["TaxCode"])[0];
			ShippingCost = Sql.DbNullToDecimal(dr["ShippingCost"]);
			ShippingTracking = Sql.DbNullToString(dr["ShippingTracking"]);
			PreparationFee = Sql.DbNullToDecimal(dr["PreparationFee"]);
			GlobalDiscount = Sql.DbNullToDecimal(dr["GlobalDiscount"]);
			AmountPayWithPoints = Sql.DbNullToDecimal(dr["AmountPayWithPoints"]);
			DeliveryOption = (DeliveryOption)Sql.DbNullToInt(dr["DeliveryOption"]);
			DateCreated = (DateTime)dr["DateCreated"];
			Tax1 = Sql.DbNullToDecimal(dr["Tax1"]);
			Tax2 = Sql.DbNullToDecimal(dr["Tax2"]);
			CostTotal = Sql.DbNullToDecimal(dr["CostTotal"]);
			Employee = Sql.DbNullToString(dr["Employee"]);
			BilledBy = Sql.DbNullToString(dr["BilledBy"]);
			StampsBalanceBefore = Sql.DbNullToInt(dr["StampsBalanceBefore"]);
			Stamps = Sql.DbNullToInt(dr["Stamps"]);
			StampsUsed = Sql.DbNullToInt(dr["StampsUsed"]);
			string payment = Sql.DbNullToString(dr["Payments"]);
			try
			{
				Payment = string.IsNullOrWhiteSpace(payment)
					? new Payments()
					: JsonConvert.DeserializeObject<Payments>(payment);
			}
			catch (Exception)
			{

			}
			IsWeb = Sql.DbNullToBool(dr["IsWeb"]);
			Source = Sql.DbNullToString(dr["Referral"]);
			IdReferrer = Sql.DbNullToInt(dr["idReferrer"]);
			ShipSticker = Sql.DbNullToBool(dr["ShipSticker"]);
			IdInternetOrder = Sql.DbNullToInt(dr["IdInternetOrder"]);
			CreditNoteBefore = Sql.DbNullToDecimal(dr["CreditNoteBefore"]);
			CashierName = Sql.DbNullToString(dr["CashierName"]);
			string ext = Sql.DbNullToString(dr["Ext"]);
			// Ext is replaced only when the column is not null. Otherwise the default Extra stays.
			if (ext != null) Ext = JsonConvert.DeserializeObject<Extra>(ext);

		}

		public void LoadLines()
		{
			// Lines already present are never reloaded, so lines edited in memory are kept as they
			// are.
			if (Lines.Count > 0)
			{
				return;
			}
			using (SqlConnection cn = Sql.GetConnection())
			{
				// The stored Ext already holds the deposit amounts; they are recounted from the
				// deposit lines when there are any.
				bool depositUsedFromLines = false, depositSoldFromLines = false;
				using (SqlCommand cmd = new SqlCommand($"select * from {TableNameOrderLine}(nolock) where idOrder = {Id}", cn))
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
					{
						TransactionLine line = new TransactionLine();
						line.Id = Sql.DbNullToInt64(dr["Id"]);
						line.IdProduct = (int)dr["IdProduct"];
						line.ProductCode = Sql.DbNullToString(dr["ProductCode"]);
						line.Desc = Sql.DbNullToString(dr["Desc"]);
						line.Qty = (decimal)dr["Qty"];
						line.UnitPrice = (decimal)dr["UnitPrice"];
						line.TaxCode = ((string)dr["TaxCode"])[0];
						line.Tax1 = (Decimal)dr["tax1"];
						line.Tax2 = (decimal)dr["tax2"];
						line.Discount = (decimal)dr["Discount"];
						line.PromotionalCodeUsed = Sql.DbNullToString(dr["Promo"]);
						line.IdPromotion = Sql.DbNullToInt(dr["IdPromotion"]);
						line.InvBefore = Sql.DbNullToDecimal(dr["InvBefore"]);
						line.PointMultiplier = Sql.DbNullToInt(dr["PointMultiplier"]);
						line.Employee = Sql.DbNullToString(dr["Employee"]);
						line.Cost = Sql.DbNullToDecimal(dr["Cost"]);
						// Security-deposit lines with qty > 0 and a negative subtotal are deposits
						// given back. They add to SecurityDepositUsed and are left out of Lines.
						// Lines with qty 0 add to SecurityDepositSold.
						if (line.ProductCode == "DepotSecurite")
						{
							if (line.Qty > 0) // si qty == 0, c le montant pour acheter un produit au montant de la consigne et la séparer du montant acheté par lingne de produit.
							{
								if (line.SubTotal < 0)
								{
									// retournement
									if (!depositUsedFromLines) Ext.SecurityDepositUsed = 0;
									depositUsedFromLines = true;
									Ext.SecurityDepositUsed += -line.SubTotal;
									continue; // ne pas ajouter cette ligne
								}
								Ext.SecurityDepositSold = line.SubTotal;
								depositSoldFromLines = true;
							}
							else
							{
								if (!depositSoldFromLines) Ext.SecurityDepositSold = 0;
								depositSoldFromLines = true;
								Ext.SecurityDepositSold += line.SubTotal;
							}
						}
						Lines.Add(line);
					}
				}
			}
		}
		
		/// <summary>
		/// Sauvegarder la transaction
		/// </summary>
		/// <returns>le ID de la transaction</returns>
		public int Save()
		{
			bool isNewTransaction;
			return Save(true, out isNewTransaction);
		}

		public int Save(bool updateInventory, out bool isNewTransaction)
		{
			return _SaveInternal(updateInventory, false, out isNewTransaction);
		}

		private int _SaveInternal(bool updateInventory, bool insertId, out bool isNewTransaction)
		{
			if (IdStore == 0) IdStore = Settings.IdStore; // for import from old data
			// A cost total outside ±1,000,000,000 is stored as 0 to stay within the money column.
			if (CostTotal > MaxValueAccepted || CostTotal < -MaxValueAccepted) CostTotal = 0; // fix buggy value
			isNewTransaction = false;
			// A transaction that already has an Id is returned as is, without another insert.
			// SaveInsert passes insertId = true so it can insert with a preset Id.
			if (!insertId && Id != 0) return Id; // déja sauvegardé
			// IdCommit must be set before the JSON file is written and before the insert. It names
			// the file and is the key used to spot duplicate saves.
			if (IdCommit == Guid.Empty)
			{
				// verification avant sauvegarde pour s'assurer que la commit ID est unique.
				// seul les nouvelles transaction n'ont pas un ID commit
				IdCommit = Guid.NewGuid();
			}
			if (DateCreated == DateTime.MinValue)
			{
				// DateCreated est préfixé au save de la transaction.
				// mais avec la synchronisation on peut avoir à reafficher une transaction qui vient d'être exportée.
				DateCreated = DateTime.Now;
			}

			// première chose: sauvegarder la transaction dans un fichier text.
			if (Type == TransactionType.ReStock && _settingsWeb.IsInventoryMode(IdStore))
			{
				// certaint système peuve exporter une transactions RESTOCK lorsqu'il le dépot et FRONT est divisé.
				// il faut la changer en inventaire.
				Type = TransactionType.Inventory;
			}
			var fullPath =
				Util.GetFullPathAndCreateDirectory("Transactions/" + DateTime.Now.Year + "/" +
				                                   DateTime.Now.Month + "/" + DateTime.Now.Day + "/");

			// The JSON copy is written before the database insert, so a record of the transaction
			// exists even if the SQL save fails.
			UtilWeb.SerializedToJsonFile(this, $"{fullPath}{IdCommit}.txt");

			bool isConflict;
			// Locking on the constant string TableName serializes saves within this process only.
			// It does not guard against other processes writing to the same table.
			lock (TableName)
			{
				isConflict = SaveToDatabase(updateInventory, insertId);
			}
			// On a duplicate save, the side effects below (points, gift cards, notifications,
			// broadcast) are skipped, so they are not applied twice.
			if (isConflict)
			{
				// record existe déja
				return Id;
			}
			isNewTransaction = true;

			switch (Type)
			{
				case TransactionType.Sales:
					_SaveSales();
					break;
				case TransactionType.SupplierOrder:
					_SaveSupplierOrder();
					break;
				case TransactionType.ReStock:
					RestockNotifyCustomer();
					break;
			}
			ReInventoring();

			ValidatePayment();

			WebSite.CommunicationServer.Current.Broadcast(this);

			try { CounterBase.FindAll().ForEach(c => c.ProcessTransactionCompleted(this)); }
			catch (Exception ex) { ExceptionLog.Log("Error in counter ProcessTransactionCompleted", ex); }

			return Id;
		}

		private void _SaveSales()
		{
			if (IdCustomer != 0)
			{
				try
				{
					var customer = Customer;
					if (customer != null)
					{
						if (SubTotal > 0) customer.Contest = true;
						if (_settingsWeb.EnablePoints)
						{
							// Points change by the net of stamps earned minus stamps used, and
							// only when points are enabled.
							if (Stamps != 0 || StampsUsed != 0) customer.Points += (Stamps - StampsUsed);
						}
						if (customer.Source != Source) customer.Source = Source; // mettre à jour le dernier refarral de courriel 

						if (!IsWeb && !customer.CommunicationFlag.HasFlag(CommunicationFlag.OptOutMail) && !string.IsNullOrWhiteSpace(customer.Email))
						{
							var key = CommunicationType.NewInStoreCustomer;
							var c = Communication.Select(key);
							if (c.Enable)
							{
								// The OptOutMail flag is set once the welcome message is sent, so
								// later in-store sales do not send it again.
								customer.CommunicationFlag = customer.CommunicationFlag.SetFlags(CommunicationFlag.OptOutMail, true);
								c.SendAsyc(customer, null);
							}
						}
						// The balance is read after SavePaimentInfo has written this sale's store
						// credit.
						customer.Credit = Credit.GetBalanceOfCustomer(customer.Id);
						customer.DateLastTransaction = DateTime.Now;
						if (HasSpecificShippingAddress)
						{
							// update the default shippng address of the customer
							customer.SetShippingAddress(GetShippingAddress());
						}

						SavePromoCodeSingleUseToCustomer(customer);
						customer.Save();
					}
				}
				catch (Exception ex)
				{
					ExceptionLog.Log("error in transaction save, updating customer", ex);
					throw;
				}
			}
			if (Payment.GiftToActivate != null)
			{
				foreach (GiftCardInfo g in Payment.GiftToActivate)
				{
					var gt = new WebSite.GiftTransaction()
					{
						Amount = g.Amount,
						Number = g.Number,
						ValidFrom = g.ValidFrom,
						ValidTo = g.ValidTo,
						Date = DateTime.Now,
						IdPOS = IdPOS,
						IdCustomer = IdCustomer,
						IdTransaction = Id,
						From = g.From,
						To = g.To,
						Message = g.Message
					};
					gt.Save();

					// Gift cards are emailed for web sales without instant delivery, or whenever
					// the in-store email setting is on.
					if ((IsWeb && !Pos.Shared.Settings.Current.GiftCardInstantDelivery) ||
						Pos.Shared.Settings.Current.GiftCardEmailIfSendInStore)
					{
						// envoyer le certificat cadeau par courriel
						new SendGiftCardEmail().Send(g, Customer);
					}
				}
			}

			if (Payment.GiftCards != null)
			{
				foreach (GiftAmount g in Payment.GiftCards)
				{
					var gt = new WebSite.GiftTransaction()
					{
						Amount = -g.Amount,
						Number = g.Number,
						Date = DateTime.Now,
						IdPOS = IdPOS,
						IdCustomer = IdCustomer,
						IdTransaction = Id
					};
					gt.Save();
				}
			}

			// mettre le statut reçu à oui pour les items de wishlist (gift registry)
			foreach (var l in Lines)
			{
				if (l.IdCustomerWishlist != 0 && l.Qty > 0)
				{
					WishList.SetAsPurchased(l.IdCustomerWishlist, l.IdProduct, Id);
				}
			}
			CheckShipDay();
		}

		private void _SaveSupplierOrder()
		{
			if (SupplierOrderToAdd != null)
			{
				// changer les dates disponibles au client des produits qui attendent l'arrivée de la commande fournisseurs
				foreach (TransactionLine l in Lines)
				{
					var p = Product.Cache(l.IdProduct);
					if (p != null)
					{
						if (SupplierOrderToAdd.SupplierOrderSetDateAvailable == true)
						{
							p.DateAvailableAt = SupplierOrderToAdd.DateExpected;
							p.Save();
						}
					}
				}
			}

			if (IdReferrer != 0)
			{
				var r = Db.Categories.Get(IdReferrer);
				if (r?.DateOrderPlanned != null) {
					r.DateOrderPlanned = null; r.Save();
				}
			}
		}

		private void SavePromoCodeSingleUseToCustomer(Customer customer)
		{
			if (Ext.Promotions != null)
			{
				foreach (int idPromotions in Ext.Promotions.Keys)
				{
					var promo = Promotion.FindAll()
						.FirstOrDefault(p => p.Id == idPromotions);
					if (promo != null && promo.IsSingleUsePerCustomer && !string.IsNullOrWhiteSpace(promo.PromoCode))
					{
						if (customer.PromoCodeUsed == null) customer.PromoCodeUsed = new Dictionary<string,int>();
						// Promo codes are stored lowercased, with the Id of the transaction that
						// used them.
						customer.PromoCodeUsed[promo.PromoCode.ToLower()] = Id;
					}
				}
			}
		}

		private void CheckShipDay()
		{
			var settingsShip = Pos.Shared.Settings.Current.ShipDayModuleSettings;
			if (settingsShip.IsMatch(DeliveryOption))
			{
				try
				{
					var module = new Oblelor.Modules.ShipDayModule(Pos.Shared.Settings.Current, settingsShip, new LogToFile("ShipDay"));
					module.SendRequestOrder(this);
				}
				catch (Exception ex)
				{
					ExceptionLog.Log("Error in the ShipDay module", ex);
				}
			}
		}

		private void RestockNotifyCustomer()
		{
			// Restock: vérifier s'il faut notifier des clients qui attendent une commande.
			foreach (TransactionLine l in Lines)
			{
				var p = Product.Cache(l.IdProduct);
				if (p?.IdCustomerNotifyReStock != null && p.IsInStock(null))
				{
					// un produit qui était négatif par exemple, on reçoit des produits.
					ProductCustomerNotification.NotifyCustomers(p);
				}

				if (p != null && p.Volume > 0)
				{
					var ps = p.GetProductsSameGroup();
					if (ps != null)
					{
						foreach (var pp in ps)
						{
							// notifier des produits du même format.
							// exemple: c'est ce passé pour des fleurs qui était en agreage mais date avant epuisement
							// modifier. ce n'était pas le 'root product' qui était en attente d'être notifié.
							if (pp?.IdCustomerNotifyReStock != null && pp.IsInStock(null))
							{
								ProductCustomerNotification.NotifyCustomers(pp);
							}
						}
					}
				}
			}
		}

		private void ReInventoring()
		{
			if (IdProductsReInventoring != null)
			{
				foreach (int idProduct in IdProductsReInventoring)
				{
					Product.Cache(idProduct)?.CheckForReInventoring(IdStore);
				}
			}

			if (Type == TransactionType.Sales || Type == TransactionType.Transfer ||
			    Type == TransactionType.Adjustement)
			{
				if (!DoNotAutoRefill)
				{
					foreach (TransactionLine l in Lines)
					{
						Product.Cache(l.IdProduct)?.CheckForReInventoring(IdStore);
					}
				}
			}
		}

		private void ValidatePayment()
		{
			if (Type == TransactionType.Sales && Total != 0)
			{
				// A consumed security deposit counts as payment toward the total.
				decimal totalPay = (Payment?.Total ?? 0) + Ext.SecurityDepositUsed;
				if (totalPay != Total)
				{
					LogFile.LogJson("unbalance", new {Id, DateTime.Now, totalPay, Total}, true, true);
					ExceptionLog.Log(
						$"Transaction #{Id} qui ne balance pas. ({totalPay:c} vs {Total:c})", 
						new Exception($"Transaction #{Id} qui ne balance pas. ({totalPay:c} vs {Total:c})"));
				}
			}
		}

		/// <summary>
		/// save in the table [order] and orderlines
		/// </summary>
		private bool SaveToDatabase(bool updateInventory, bool insertId)
		{
			using (SqlConnection cn = Sql.GetConnection())
			{
				// pour liens between to the table [invoiceLines] and table [qty]
				using (SqlTransaction trans = cn.BeginTransaction())
				{
					bool committed = false;
					try
					{
						string identityInsert = null;
						if (insertId)
						{
							identityInsert = "SET  IDENTITY_INSERT [order] ON; ";
						}
						SqlCommand cmd = new SqlCommand(identityInsert +
							$@" insert into [order] ({(insertId ? "Id," : null)} DateCreated, idCustomer, idPOS, IdStore, idStoreTransferTo, IdCommit, Amount, Type, Note, 
{"TaxCode"}, {"ShippingCost"}, ShippingTracking, PreparationFee, GlobalDiscount, "
							+ $@"AmountPayWithPoints, {"DeliveryOption"}, Employee, BilledBy, StampsBalanceBefore, Stamps, StampsUsed, CostTotal, 
{"IdReferrer"}, {"ShipSticker"}, IdInternetOrder, {"CreditNoteBefore"}, {
								"CashierName"
							}, {"Ext"}) 
				values ({
								(insertId ? $"{Id}," : null)
							}@pDateCreated,@pIdCustomer, @pIdPOS, @pIdStore, @pidStoreTransferTo, @pIdCommit, @pAmount, @pType, @pNote, 
@pTaxCode, @pShippingCost, @pShippingTracking, @pPreparationFee, @pGlobalDiscount, @pAmountPayWithPoints, @pDeliveryOption, @pEmployee, @pBilledBy, @pStampsBalanceBefore, @pStamps, @pStampsUsed, @pCostTotal, 
@pIdReferrer, @pShipSticker, @pIdInternetOrder, @pCreditNoteBefore, @pCashierName, @pExt);
SET @pOutId = @@IDENTITY;",
							cn);
						cmd.Transaction = trans;
						cmd.Parameters.Add("@pOutId", SqlDbType.Int).Direction = ParameterDirection.Output;
						cmd.Parameters.Add("@pDateCreated", SqlDbType.DateTime).Value = DateCreated;
						cmd.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = IdCustomer.ToDbNull();
						cmd.Parameters.Add("@pIdPOS", SqlDbType.Int).Value = IdPOS;
						cmd.Parameters.Add("@pIdStore", SqlDbType.Int).Value = IdStore;
						cmd.Parameters.Add("@pidStoreTransferTo", SqlDbType.Int).Value = IdStoreTransferTo.ToDbNull();
						cmd.Parameters.Add("@pIdCommit", SqlDbType.UniqueIdentifier).Value = IdCommit;
						cmd.Parameters.Add("@pAmount", SqlDbType.Money).Value = Total;
						cmd.Parameters.Add("@pType", SqlDbType.Int).Value = TypeInt;
						cmd.Parameters.Add("@pNote", SqlDbType.NVarChar).Value = Notes.ToDbNull(500);
						cmd.Parameters.Add("@pTaxCode", SqlDbType.Char, 1).Value = TaxCode;
						cmd.Parameters.Add("@pShippingCost", SqlDbType.Money).Value = ShippingCost;
						cmd.Parameters.Add("@pShippingTracking", SqlDbType.VarChar).Value = (ShippingTracking ?? AdjustementCategory).ToDbNull(50);
						cmd.Parameters.Add("@pPreparationFee", SqlDbType.Money).Value = PreparationFee;
						cmd.Parameters.Add("@pGlobalDiscount", SqlDbType.Money).Value = GlobalDiscount;
						cmd.Parameters.Add("@pAmountPayWithPoints", SqlDbType.Money).Value = AmountPayWithPoints;
						cmd.Parameters.Add("@pDeliveryOption", SqlDbType.Int).Value = (int)DeliveryOption;
						cmd.Parameters.Add("@pEmployee", SqlDbType.NVarChar).Value = Employee.ToDbNull(250);
						cmd.Parameters.Add("@pBilledBy", SqlDbType.NVarChar).Value = BilledBy.ToDbNull(50);
						cmd.Parameters.Add("@pStampsBalanceBefore", SqlDbType.Int).Value = StampsBalanceBefore;
						cmd.Parameters.Add("@pStamps", SqlDbType.Int).Value = Stamps;
						cmd.Parameters.Add("@pStampsUsed", SqlDbType.Int).Value = StampsUsed;
						cmd.Parameters.Add("@pCostTotal", SqlDbType.Money).Value = CostTotal;
						cmd.Parameters.Add("@pIdReferrer", SqlDbType.Int).Value = IdReferrer.ToDbNull();
						cmd.Parameters.Add("@pShipSticker", SqlDbType.Bit).Value = ShipSticker;
						cmd.Parameters.Add("@pIdInternetOrder", SqlDbType.Int).Value = IdInternetOrder;
						cmd.Parameters.Add("@pCreditNoteBefore", SqlDbType.Money).Value = CreditNoteBefore.ToDbNull();
						cmd.Parameters.Add("@pCashierName", SqlDbType.NVarChar, 50).Value = CashierName.ToDbNull();
						cmd.Parameters.Add("@pExt", SqlDbType.NVarChar).Value = UtilWeb.SerializeObject(Ext).ToDbNull();

						cmd.ExecuteNonQuery();
						Id = (int)cmd.Parameters["@pOutId"].Value;
						// simulateQty gives each later line for the same product the stock left
						// after the earlier lines. Example: stock 10, two lines of qty 3 give
						// InvBefore 10, then 7.
						Dictionary<int, decimal> simulateQty = new Dictionary<int, decimal>();
						foreach (TransactionLine l in Lines)
						{
							var p = Product.Cache(l.IdProduct);

							if (p != null)
							{
								// Products not in the cache leave InvBefore unchanged and are not
								// tracked here.
								if (simulateQty.ContainsKey(l.IdProduct))
								{
									l.InvBefore = simulateQty[l.IdProduct];
								}
								else
								{
									l.InvBefore = p.GetInventoryForStore(IdStore).Qty;
								}
							}

							cmd = new SqlCommand(@"insert into orderline (idOrder, idProduct, ProductCode, [Desc], qty, UnitPrice, TaxCode, Tax1, Tax2,
Discount, InvBefore, Promo, SubTotal, IdPromotion, PointMultiplier, Employee, Cost) 
values (@pIdOrder, @pIdproduct, @pProductCode, @pDesc, @pQty, @pUnitPrice, @pTaxCode, @pTax1, @pTax2, 
@pDiscount, @pInvBefore, @pPromo, @pSubTotal, @pIdPromotion, @pPointMultiplier, @pEmployee,
@pCost)",
								cn
								);
							cmd.Transaction = trans;
							cmd.Parameters.Add("@pIdOrder", SqlDbType.Int).Value = Id;
							cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = l.IdProduct;
							cmd.Parameters.Add("@pProductCode", SqlDbType.VarChar).Value = l.ProductCode.ToDbNull(50);
							cmd.Parameters.Add("@pDesc", SqlDbType.VarChar).Value = l.Desc.ToDbNull(200);

							// limit to maximal value accepted by DB money
							if (l.Qty > MaxValueAccepted || l.Qty < -MaxValueAccepted)
							{
								l.Qty = l.Tax1 = l.Tax2 = 0;
							}

							cmd.Parameters.Add("@pQty", SqlDbType.Decimal).Value = l.Qty;
							cmd.Parameters.Add("@pUnitPrice", SqlDbType.Money).Value = l.UnitPrice;
							cmd.Parameters.Add("@pTaxCode", SqlDbType.Char, 1).Value = l.TaxCode;
							cmd.Parameters.Add("@pTax1", SqlDbType.Money).Value = l.Tax1;
							cmd.Parameters.Add("@pTax2", SqlDbType.Money).Value = l.Tax2;
							cmd.Parameters.Add("@pDiscount", SqlDbType.Money).Value = l.Discount;
							cmd.Parameters.Add("@pInvBefore", SqlDbType.Decimal).Value = l.InvBefore;
							cmd.Parameters.Add("@pPromo", SqlDbType.NVarChar, 100).Value = l.PromotionalCodeUsed.ToDbNull(100);
							cmd.Parameters.Add("@pSubTotal", SqlDbType.Decimal).Value = l.SubTotal;
							cmd.Parameters.Add("@pIdPromotion", SqlDbType.Int).Value = l.IdPromotion;
							cmd.Parameters.Add("@pPointMultiplier", SqlDbType.Int).Value = l.PointMultiplier;
							cmd.Parameters.Add("@pEmployee", SqlDbType.NVarChar).Value = l.Employee.ToDbNull(50);
							cmd.Parameters.Add("@pCost", SqlDbType.Money).Value = l.GetCostTotal(l.Product).ToDbNull();

							cmd.ExecuteNonQuery();

							if (p != null)
							{
								// The next line for the same product starts from the stock left
								// after this one.
								simulateQty[l.IdProduct] = l.InvBefore - l.Qty;
							}
						}

						// Payment info is written with the same connection and SQL transaction, so
						// it rolls back together with the order rows.
						SavePaimentInfo(cn, trans);
						// référencer les transactions avec des lines enlevées, car ce lien est utile pour calculer les ventes adjusées aléatoirement.
						if (updateInventory)
						{
							AdjustInventory(cn, trans);
							// quand la transaction RESTOCK représente la consignation de produit provenant d'une
							// transaction de transfert, e code permet de garder un lien pour calculer le brut
							// (ventes depot + ventes front)
							if (IsRestockFromATransfer)
							{
								var cmdUpdate = new SqlCommand(
									$"update {TableName} set {"IsRestockFromATransfer"} = 1 where id = {Id}", cn);
								cmdUpdate.Transaction = trans;
								cmdUpdate.ExecuteNonQuery();
							}
						}

						// Each related transaction gets a back-link to this Id inside the same SQL
						// transaction. Select opens its own connection for the read.
						if (Ext.RelatedTransactions != null)
						{
							foreach (var idOther in Ext.RelatedTransactions)
							{
								var t = Select(idOther);
								if (t != null)
								{
									if (t.Ext.RelatedTransactions == null)
									{
										t.Ext.RelatedTransactions = new List<int>();
									}

									if (!t.Ext.RelatedTransactions.Contains(Id))
									{
										t.Ext.RelatedTransactions.Add(Id);
										t.SaveExt(cn, trans);
									}
								}
							}
						}

						// Everything after Commit (the auto ReStock, supplier order updates,
						// emails) runs outside the SQL transaction. If it fails, the catch below
						// logs the error and keeps the committed transaction.
						trans.Commit();
						committed = true;

						// With TransferNoReStock, the receiving store gets a separate ReStock
						// transaction with the quantities negated. AdjustInventory then adds that
						// stock on its side, since ReStock lines are negative.
						if (updateInventory && Type == TransactionType.Transfer &&
							_settingsWeb.TransferNoReStock)
						{
							// créer une transaction de ReStock dans la succursale de réception
							// on utilise les mêmes lines et on inverse les qty
							Transaction re = new Transaction();
							re.IdCommit = Guid.NewGuid();
							re.IdStore = IdStoreTransferTo;
							re.Ext.RelatedTransactions = new List<int>();
							re.Ext.RelatedTransactions.Add(Id);
							re.Employee = Employee;
							re.Type = TransactionType.ReStock;
							// The lines are cloned so that negating the quantities does not change
							// this transaction's own Lines.
							re.Lines = Util.Clone<List<TransactionLine>>(Lines);
							foreach (TransactionLine l in re.Lines)
							{
								l.Qty = -l.Qty;
							}

							re.CostTotal = CostTotal;
							re.Notes = Notes;
							re.Total = Total;
							re.Save();
						}

						if (Type == TransactionType.SupplierOrder)
						{
							foreach (TransactionLine l in Lines)
							{
								Product p = Product.Cache(l.IdProduct);
								if (p != null)
								{
									HashSet<int> stores = new HashSet<int>();
									stores.Add(IdStore);
									var others = SupplierOrderToAdd?.SplitOnDeliveryToOtherStores;
									if (others != null)
									{
										stores.UnionWith(others);
									}

									foreach (int idStore in stores)
									{
										ProductInventory pi = p.GetInventoryForStore(idStore);
										pi.DateOrder = DateTime.Now;
										if (pi.NbOrderSuggestion != 0)
										{
											pi.NbOrderSuggestion = 0;
										}
									}

									p.Save();
								}
							}

							// With no SupplierOrderToAdd, one is built from the positive lines. It
							// is due in 14 days, and its supplier is the brand of the first such
							// product.
							if (SupplierOrderToAdd == null)
							{
								// la commande de réapprovisionnement a été faite à partir du module d'inventaire.
								// déterminer les fournisseur
								SupplierOrderToAdd = new SupplierOrder();
								SupplierOrderToAdd.DateExpected = DateTime.Today.AddDays(14);
								SupplierOrderToAdd.Notes = Notes;
								foreach (var ln in Lines)
								{
									if (ln.Qty > 0)
									{
										SupplierOrderToAdd.Items.Add(new SupplierOrderItem(ln.IdProduct, ln.Qty));
										if (SupplierOrderToAdd.IdSupplier == 0)
										{
											SupplierOrderToAdd.IdSupplier = Product.Cache(ln.IdProduct)?.IdCategoryBrand ?? 0;
										}
									}
								}

								// If no line had a positive quantity, no supplier order is saved.
								if (SupplierOrderToAdd.Items.Count == 0) SupplierOrderToAdd = null;
							}

							if (SupplierOrderToAdd != null)
							{
								// The supplier order reuses the transaction Id as its own Id.
								SupplierOrderToAdd.Id = Id;
								SupplierOrderToAdd.IdStore = IdStore;
								SupplierOrderToAdd.DatePlaced = DateCreated;
								SupplierOrderToAdd.Status = SupplierOrderStatus.Waiting;
								SupplierOrderToAdd.Save();

								if (SupplierOrderToAdd.SendEmail)
								{
									Category sup = Db.Categories.Get(SupplierOrderToAdd.IdSupplier);
									if (!string.IsNullOrWhiteSpace(sup?.Email))
									{
										var urlOrder = GetWebUrl(true);
										var emailFrom = StoreExt.GetEmailSupplierOrder(Db.Stores.GetNotNull(IdStore));
										SendEmail.Send(urlOrder, Guid.Empty, SendEmail.SplitEmail(sup.Email, sup.Title),
											null, out string err,
											_settingsWeb.EmailSupplierOrderBcc ? emailFrom : null, emailFrom);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						if (committed)
						{
							ExceptionLog.Log($"Error after saving order {IdCommit}.", ex);
							return false;
						}
						// Errors that mention IX_IdCommit are expected when the same transaction
						// is saved twice, so they are not logged here.
						if (!ex.Message.Contains("IX_IdCommit"))
						{
							ExceptionLog.Log(
								$"Error while saving order {IdCommit}. Rollback will be performed.", ex);
						}
						try
						{
							trans.Rollback();
						}
						catch (Exception)
						{
							ExceptionLog.Log(
								$"Error while doing the transaction rollback for order {IdCommit}.", ex);
						}

						// A failed insert is treated as a duplicate when a row with the same
						// IdCommit already exists. In that case the save returns true (conflict)
						// with the existing Id and does not rethrow. Any other failure is rethrown
						// after the rollback.
						Id = Sql.DbNullToInt(Sql.ExectScalar(
							$"select id from {TableName} (nolock) where {"IdCommit"} = '{IdCommit}'"));
						if (Id != 0)
						{
							// Duplicate IdCommit (IX_IdCommit, not in new structure)
							return true;
						}

						throw;
					}

					return false;
				}
			}
		}

		public const string TableNameOrderLine = "orderline";

		private void SaveExt(SqlConnection cn, SqlTransaction sqlTransaction)
		{
			using (SqlCommand cmd = new SqlCommand(
				$"update {TableName} set {"Ext"} = @pExt where id = {Id}",
				cn))
			{
				cmd.Transaction = sqlTransaction;
				cmd.Parameters.Add("@pExt", SqlDbType.VarChar).Value =
					JsonConvert.SerializeObject(Ext);
				cmd.ExecuteNonQuery();
			}
		}

        public void SetQty(int idProduct, decimal qty)
        {
            if (Lines == null) return;
            TransactionLine tlExisting = Lines.FirstOrDefault(l => l.IdProduct == idProduct);
            if (tlExisting == null)
            {
				// nouvelle ligne
                Product p = Product.Cache(idProduct);
                if (p == null) return;
				using (SqlConnection cn = Sql.GetConnection())
				{
					using (SqlCommand cmd = new SqlCommand(
					@"insert into orderline (idOrder, idProduct, ProductCode, [Desc], qty, UnitPrice, TaxCode, Tax1, Tax2, 
Discount, Cost) 
values (@pIdOrder, @pIdproduct, @pProductCode, @pDesc, @pQty, @pUnitPrice, @pTaxCode, @pTax1, @pTax2, @pDiscount, @pCost)",
						cn
					))
					{
						cmd.Parameters.Add("@pIdOrder", SqlDbType.Int).Value = Id;
						cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = p.Id;
						cmd.Parameters.Add("@pProductCode", SqlDbType.VarChar).Value = p.Code.ToDbNull(50);
						cmd.Parameters.Add("@pDesc", SqlDbType.VarChar).Value = p.TitleFull.ToDbNull(200);
						cmd.Parameters.Add("@pQty", SqlDbType.Decimal).Value = qty;
						cmd.Parameters.Add("@pUnitPrice", SqlDbType.Money).Value = p.Price;
						cmd.Parameters.Add("@pTaxCode", SqlDbType.Char, 1).Value = p.TaxCode;
						cmd.Parameters.Add("@pTax1", SqlDbType.Money).Value = 0;
						cmd.Parameters.Add("@pTax2", SqlDbType.Money).Value = 0;
						cmd.Parameters.Add("@pDiscount", SqlDbType.Money).Value = 0;
						cmd.Parameters.Add("@pCost", SqlDbType.Money).Value = p.CostTotal * qty;
						cmd.ExecuteNonQuery();
					}
				}
            }
            else if (tlExisting.Qty != qty)
            {
				using (SqlConnection cn = Sql.GetConnection())
				{
					using (SqlCommand cmd = new SqlCommand(
						"update orderline set qty = @pQty where id = @pId", cn))
					{
						cmd.Parameters.Add("@pQty", SqlDbType.Decimal).Value = qty;
						cmd.Parameters.Add("@pId", SqlDbType.BigInt).Value = tlExisting.Id;
						cmd.ExecuteNonQuery();
					}
				}
            }
        }

		private void AdjustInventory(SqlConnection cn, SqlTransaction trans)
		{
			if (Type == TransactionType.PettyCash)
			{
				return; // this transaction is a credit received outside of the store.
			}
			if (Type == TransactionType.ReStock && SupplierOrdersToUpdate != null)
			{
				// cette méthode soustraite un montant à la commande fournisseur lorsqu'il y a réception des produits.
				Dictionary<int, decimal> dicOfReceivedProduct = new Dictionary<int, decimal>();
				// Lines that share a product are summed into one entry.
				foreach (var ln in Lines)
				{
					// le produit reçus quantités positives par produits
					dicOfReceivedProduct.TryGetValue(ln.IdProduct, out decimal qtyPrev);
					dicOfReceivedProduct[ln.IdProduct] = qtyPrev - ln.Qty;
				}

				foreach (var so in SupplierOrdersToUpdate.Select(SupplierOrder.Select))
				{
					if (so?.Items != null)
					{
						foreach (var ln in so.Items)
						{
							decimal receivedProductsQty;
							dicOfReceivedProduct.TryGetValue(ln.IdProduct, out receivedProductsQty);

							// Only the part of the received quantity still owed on this order is
							// credited. The rest carries over to the next order in the list.
							// Example: 8 received, 5 remaining gives 5 here and 3 for the next
							// order.
							decimal diffAdjustedToTheOrder =
								Math.Min(receivedProductsQty, ln.QtyRemaining); // le montant qui correspond à la commande fournisseur.
							if (diffAdjustedToTheOrder != 0)
							{
								ln.QtyReceived += diffAdjustedToTheOrder; //incrémenter dans la commande fournisseur
								dicOfReceivedProduct[ln.IdProduct] = receivedProductsQty - diffAdjustedToTheOrder;

								Product.Cache(ln.IdProduct)
									?.GetInventoryForStore(so.IdStore)
									.SetSupplierOrderQty(so.Id, ln.QtyRemaining);
							}
						}

						so.Save(cn, trans);
					}
								
				}
			}
			foreach (TransactionLine l in Lines)
			{
				// IdProduct 0 marks lines with no stock to move, such as a shipping fee.
				if (l.IdProduct == 0) continue; // frais d'expedition ou coût du transfert payé par l'entreprise 

				Product p = Product.Cache(l.IdProduct);
				if (p == null)
				{
					ExceptionLog.Log(
						$"Adjust inventory of {Type}, cannot find product {l.Desc} #{l.IdProduct} for quantity {l.Qty}",
						new Exception());
					continue;
				}
				if (Type == TransactionType.Sales && l.Qty > 0)
				{
					// noter la date de la dernière vente
					p.DateSales = p.GetInventoryForStore(IdStore).DateSale = DateTime.Today;
				}
				// The restock date is set only when the product's stock was at or below zero
				// before this adjustment.
				if(Type == TransactionType.ReStock || Type == TransactionType.Inventory)
                {
                    if(p.InStock <= 0)
                    {
                        p.DateReStocked = DateCreated;
                    }
                }

				// regroupé les deux transactions, la plupart du temps on ne retire pas l'inventaire sur la même transaction, mais si on le fait
				// le 'flag' est accepté
				var inv = p.GetInventoryForStore(IdStore);
				if (Type == TransactionType.Adjustement)
				{
					// flag de check recount en cours, retiré au reinventoring
					// si il y a eut une modification
					inv.FlagRecountRequest = null;
				}

				if (Type == TransactionType.SupplierOrder)
				{
					// A negative quantity on a supplier order cancels that product's ordered
					// quantity.
					if (l.Qty < 0)
					{
						// la quantité est 0 pour cancel la commande
						inv.SetSupplierOrderQty(Id, 0);
					}
					else
					{
						inv.SetSupplierOrderQty(Id, l.Qty);
						inv.DateOrder = DateTime.Now;

						// si ce n'est pas le store principal, afficher la date de la commande pour tous les magasins.
						if (SupplierOrderToAdd?.SplitOnDeliveryToOtherStores != null)
						{
							foreach (int idStoreToSynch in SupplierOrderToAdd.SplitOnDeliveryToOtherStores)
							{
								var piForsplit = p.GetInventoryForStore(idStoreToSynch);
								piForsplit.ReOrderRequest = null;
								piForsplit.DateOrder = DateTime.Now;
							}
						}
					}
				}
				else if (_settingsWeb.IsInventoryMode(IdStore))
				{
					// inventory mode, don't adjust the global stock yet
					if (p.Type == ProductType.InventoryProduct)
					{
						if (Type == TransactionType.Inventory)
						{
							if (_settingsWeb.IsInventoryBackStoreMode(IdStore))
							{
								inv.QtyBackStore -= l.Qty;
							}
							else
							{
								inv.QtyFrontStore -= l.Qty;
							}
						}
						else if (Type == TransactionType.Sales)
						{
							// ce n'est pas souhaitable d'ajuster la vente au répertoire front pour éviter de refaire un réinventory 
							// forcé. (exemple: produit vendu + produit transféré dans acheteur, on ferait un bug avec le transfert)
							inv.QtyFrontStore = Math.Max(inv.QtyFrontStore - l.Qty,0);
							inv.Qty = Math.Max(inv.Qty - l.Qty, 0);
						}
						else if (Type == TransactionType.Adjustement)
						{
                            // allow full ajust
							inv.Qty -= l.Qty;
						}
						WebSite.CommunicationServer.Current.Broadcast(
								WebSite.CommunicationServer.Current.GetInventoryService(IdStore),
								new WebSocketInventoryMode.MiniProductInventoryData(p, IdStore));
					}
				}
				else
				{
					// not in inventory mode
					inv.Qty -= l.Qty;
				}

				if (Type == TransactionType.Transfer && !_settingsWeb.TransferNoReStock)
				{
					AdjusteTransferRequestTransfer(l, cn, trans);
				}

				if (Type == TransactionType.ReStock && p.Type == ProductType.InventoryProduct)
				{
					// A return of 0 means none of the received quantity matched a transfer
					// request, so it is treated as a supplier delivery.
					if (AdjusteTransferRequestRestock(l, cn, trans) == 0)
					{
						// en commande au fournisseur (pas dans tst)
						if (p.Status == ProductStatus.BO) p.Status = ProductStatus.Active;
						p.DateAvailableAt = DateTime.MinValue;
						inv.DateRestock = DateTime.Now;
						inv.ReOrderRequest = null; // gestion avancée de commande au fournisseur, à la date de réception, le produit n'est plus en commande
					}
					else
					{
						// il s'agit d'une réception d'un produit en tst/expo provenant d'un autre magasin
						// afin de calculer  facilement le brut (dépot+front) et la moyenne journaliere,
						// il faut distinguer par un flag
						IsRestockFromATransfer = true;
					}
				}

				p.Save(cn, trans);
			}
		}

		private decimal AdjusteTransferRequestRestock(TransactionLine line, SqlConnection cn = null,
		SqlTransaction trans = null)
		{
			if (!DatabaseInterface.IsMultipleStore)
			{
				return 0;
			}

			// Restock lines are negative, so the quantity received is -Qty. Requests are filled in
			// the order FindByProduct returns them until that quantity runs out.
			decimal remaining = -line.Qty;
			decimal qtyTransfered = 0;
			TransferRequestController tc = new TransferRequestController(GlobalDb.DefaultNotNull);
			foreach (var t in TransferRequestController.FindByProduct(line.IdProduct)
				.Where(t => t.IdStoreTo == IdStore))
			{
				// oldest before
				decimal p = Math.Min(t.NbToReceived, remaining);
				if (p <= 0) continue;
				remaining -= p;
				t.NbReceived += p;
				qtyTransfered += p;
				// effacer la requet seulement si la commande est close
				if ((t.NbToTransfer <= 0 || t.NbTransfered > 0) && t.NbToReceived <= 0) {
					tc.Delete(t, cn, trans);
				} else {
					tc.Save(t, cn, trans);
				}
				if (remaining <= 0) break;
			}

			return qtyTransfered;
		}

		/// <summary>
		/// Ajuster la commande de transfère inter magasin dans le système
		/// </summary>
		/// <param name="line">transaction line</param>
		/// <param name="cn">connection</param>
		/// <param name="trans">transaction</param>
		public void AdjusteTransferRequestTransfer(TransactionLine line, SqlConnection cn = null,
			SqlTransaction trans = null)
		{
			if (!DatabaseInterface.IsMultipleStore)
			{
				return;
			}

			// A transfer with no destination store is not tracked in the transfer requests.
			if (IdStoreTransferTo == 0) return; // on peut très bien faire un transfet sans le track

			var request = TransferRequestController.FindByProduct(line.IdProduct)
				.Where(t => t.IdStoreTo == IdStoreTransferTo && t.IdStoreFrom == IdStore).ToArray()
				.OrderByDescending(r => r.NbToTransfer).FirstOrDefault();
			TransferRequestController tc = new TransferRequestController(GlobalDb.DefaultNotNull);
			if (request == null)
			{
				// la quantité est préfixée à - pour sortir l'item de l'inventaire.
				// s'il manque un item d'inventaire dans le système d'analyse utilise les ventes
				// s'il n'y a pas de vente : utiliser le transfert
				// si le reste est posisitif, il y a retour au magasin, c'est illogique
				if (line.Qty < 0) return;
				request = new TransferRequest();
				request.IdProduct = line.IdProduct;
				request.IdStoreTo = IdStoreTransferTo;
				request.IdStoreFrom = IdStore;
			}

			if (string.IsNullOrWhiteSpace(request.Note))
			{
				request.Note = "Transfert #" + Id;
			}
			if (request.Responses == null)
			{
				request.Responses = new List<TransferResponse>();
			}

			// A negative line reduces the last response instead of adding one. The whole request
			// is deleted once it has no responses and nothing requested.
			if (line.Qty < 0 && request.Responses.Count > 0)
			{
				// effacer le transfert transfert (pas de transfert de ce produit entre les deux magasins)
				var last = request.Responses.Last();
				last.Qty += line.Qty;
				if (last.Qty == 0) request.Responses.Remove(last);
				if (request.Responses.Count == 0 && request.NbRequested == 0)
				{
					// toute la demande de transfert est effacée
					tc.Delete(request, cn, trans);
					return; // effacer la request à la fin
				}
			}
			else
			{
				var response = new TransferResponse();
				request.Responses.Add(response);
				response.IdTransaction = Id;
				if (DateCreated == DateTime.MinValue)
				{
					DateCreated = DateTime.Now;
				}

				response.DateTransfer = DateCreated;
				response.Qty = line.Qty;
				response.Employee = Employee;
			}

			tc.Save(request, cn, trans);
		}

		public void SavePaimentInfo(SqlConnection cnTransaction = null, SqlTransaction trans = null, bool update = false)
		{
			// Existing credits for this transaction are deleted first, so a repeated call does not
			// add a second store-credit row.
			Credit.DeleteByTransaction(Id, IdCustomer, cnTransaction, trans);
			SqlConnection cn = cnTransaction;
            if(cnTransaction == null)
            {
			    cn = Sql.GetConnection();
            }
			try
			{
				SqlCommand cmd = new SqlCommand("update [order] set Tax1 = @pTax1, Tax2 = @pTax2, Payments = @pPayments, IsWeb = @pIsWeb, Referral = @pReferral where id = @pId", cn);
				cmd.Transaction = trans;
				cmd.Parameters.Add("@pTax1", SqlDbType.Money).Value = Tax1;
				cmd.Parameters.Add("@pTax2", SqlDbType.Money).Value = Tax2;
				string serialized = JsonConvert.SerializeObject(Payment);
				cmd.Parameters.Add("@pPayments", SqlDbType.VarChar).Value = serialized.ToDbNull(int.MaxValue);
				cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
				cmd.Parameters.Add("@pIsWeb", SqlDbType.Bit).Value = IsWeb;
				cmd.Parameters.Add("@pReferral", SqlDbType.NVarChar).Value = Source.ToDbNull(100);
				// Taxes and payments are written as a separate update after the insert, so they
				// can also be refreshed for an existing transaction.
				cmd.ExecuteNonQuery();
			}
			finally
			{
				// The connection is disposed only when this method opened it. A caller's
				// connection stays open for its transaction.
				if (cnTransaction == null) cn.Dispose();
			}

			decimal storeCredit = Payment.Get(PaymentMethod.StoreCredit);
			// With update set, a store-credit row is written even when IdCustomer is 0.
			if ((IdCustomer != 0 && storeCredit != 0) || (update && storeCredit != 0))
			{
				// paiement avec le compte du client (crédit)
				Credit credit = new Credit();
				credit.Amount = -storeCredit;
				credit.IdCustomer = IdCustomer;
				credit.IdTransaction = Id;
				credit.Employee = Employee;
				credit.Save(cnTransaction, trans);
			}
			// Saving into a past day makes that day's cached report stale.
			if (DateCreated.Date < DateTime.Today)
			{
				Report.Invalidate(DateCreated.Date);
			}
		}

		/// <summary>
		/// ajoute le code d'expédition a la transaction
		/// </summary>
		/// <param name="trackingCode">Tracking code.</param>
		public void SetShippingTracking(string trackingCode)
		{
			using (SqlConnection cn = Sql.GetConnection())
			{
				SqlCommand typeCmd = new SqlCommand("update [order] set ShippingTracking = @pShippingTracking where id = @pId", cn);
				typeCmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
				typeCmd.Parameters.Add("@pShippingTracking", SqlDbType.NVarChar).Value = trackingCode.ToDbNull();
				typeCmd.ExecuteNonQuery();
			}
			// Adjustment reasons are stored in ShippingTracking, so changing it on a past day
			// recomputes that day's report.
			if (Type == TransactionType.Adjustement)
			{
				if (DateCreated.Date < DateTime.Today)
				{
					Report r = Report.Get(DateCreated, ReportType.Daily, ReportScope.All, 0);
					r.RecomputeTransactions();
					r.Save();
				}
			}
			ShippingTracking = trackingCode;
		}

		public TransactionLine AddLine(Product pro, decimal qty)
		{
			if(Lines == null) Lines = new List<TransactionLine>();
			TransactionLine line = new TransactionLine()
			{
				IdProduct = pro.Id, Qty = qty, Desc = pro.Title, ProductCode = pro.Code, UnitPrice = pro.Price
			};
			Lines.Add(line);
			return line;
		}

        /// <summary>
        /// trouve la liste de transaction pour un client
        /// </summary>
        /// <returns>la liste des factures</returns>
        /// <param name="idCustomer">ID customer</param>
        public static List<Transaction> Find(int idCustomer)
		{
            List<Transaction> invoices = new List<Transaction>();
            if(idCustomer == 0) return invoices;
			using (SqlConnection cn = Sql.GetConnection())
			{
				using (SqlCommand cmd = new SqlCommand (@"select * from [order] (nolock) where idcustomer = @pIdCustomer order by id desc ", cn))
				{
					cmd.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							Transaction inv = new Transaction();
							inv.Hydrate(dr);
							inv.LoadLines();
							invoices.Add(inv);
						}
						return invoices;
					}
				}
			}
		}

        /// <summary>
        /// Find referral
        /// </summary>
        /// <returns>The referral.</returns>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        public static List<Transaction> FindReferral(DateTime from, DateTime to)
		{
            List<Transaction> invoices = new List<Transaction>();
            using (SqlConnection cn = Sql.GetConnection())
			{
                using (SqlCommand cmd = new SqlCommand(@"select * from [order] (nolock) where datecreated >= @pDateFrom and datecreated < @pDateTo  and referral <> '' order by id desc ", cn))
				{
					cmd.Parameters.Add("@pDateFrom", SqlDbType.DateTime).Value = from;
					cmd.Parameters.Add("@pDateTo", SqlDbType.DateTime).Value = to;
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							Transaction inv = new Transaction();
							inv.Hydrate(dr);
							invoices.Add(inv);
						}
						return invoices;
					}
				}
			}
		}

		public static Transaction Select(int id)
		{
			if(id <= 0) { return null;}
            using (SqlConnection cn = Sql.GetConnection())
            {
                using (SqlCommand cmd = new SqlCommand($"select top 1 * from {TableName} (nolock) where id = {id}", cn))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
							Transaction trans = new Transaction();
                            trans.Hydrate(dr);
                            trans.LoadLines();
                            return trans;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
		}

		public static List<Transaction> FindSinceDate(DateTime date, TransactionType type, int idStore = 0)
		{
			// Results are capped at 10000 rows, up to the end of today.
			return Find(0, idStore == 0 ? null : new List<int>() {idStore}, null, 0, 0, null, date, DateTime.Today.AddDays(1), 0, type, 10000, TransactionSearchOptions.All);
		}
		public static List<Transaction> FindByDate(DateTime date,TransactionType type, int idStore = 0)
		{
			return FindByDate(date, date.AddDays(1), type, idStore == 0 ? null : new List<int>() {idStore});
		}
		public static List<Transaction> FindByDate(DateTime dateFrom, DateTime dateTo,TransactionType type, IEnumerable<int> idStores = null)
		{
            return Find(0, idStores, null, 0, 0, null, dateFrom, dateTo, 0, type, NoLimit, TransactionSearchOptions.All);
		}

		public static List<Transaction> FindByCustomer(int idCustomer)
		{
            return Find(0, null, null, 0, 0, null, DateTime.MinValue, DateTime.MinValue, idCustomer, TransactionType.All, NoLimit, TransactionSearchOptions.All);
		}

		/// <summary>
		/// Recherche les transactions à partir des valeurs
		/// </summary>
		/// <returns>la liste des transactions référencées</returns>
        /// <param name="invoiceNumber">l'id de la transacation</param>
        /// <param name="idStores">Identifiers for stores.</param>
        /// <param name="idPos">Identifier for pos.</param>
        /// <param name="amount1">Amount1.</param>
        /// <param name="amount2">Amount2.</param>
        /// <param name="dateFrom">Date from.</param>
        /// <param name="dateTo">Date to.</param>
        /// <param name="idCustomer">Identifier for customer.</param>
        /// <param name="transactionType">Transaction type.</param>
        /// <param name="limit">Limit.</param>
        /// <param name="options">Options.</param>
		public static List<Transaction> Find(int invoiceNumber, IEnumerable<int> idStores, List<int> idPos, decimal amount1, decimal amount2, IEnumerable<int> idProducts, DateTime dateFrom, DateTime dateTo, int idCustomer, TransactionType transactionType, int limit, TransactionSearchOptions options, IEnumerable<int> idBrands=null, int idReservation=0, string search = null)
		{
			try
			{
				List<Transaction> invoices = new List<Transaction>();
				List<string> strCond = new List<string>();
				using (SqlConnection cn = Sql.GetConnection())
				{
					using (SqlCommand cmd = new SqlCommand(string.Empty, cn))
					{
						cmd.CommandTimeout = 120;
						if (idPos != null && idPos.Count > 0)
						{
							strCond.Add(string.Join(" or ", idPos.Select(id => "idPos = " + id)));
						}

						if (idStores != null && idStores.Any() && DatabaseInterface.IsMultipleStore)
						{
							strCond.Add(string.Join(" or ", idStores.Select(id => "idStore = " + id)));
						}

						if (invoiceNumber != 0)
						{
							strCond.Add("id = " + invoiceNumber);
							// A search by invoice number returns at most one row.
							limit = 1;
						}

						if (idCustomer != 0)
						{
							strCond.Add("idCustomer = " + idCustomer);
						}

						if (transactionType != TransactionType.All && transactionType != 0)
						{
							// The type filter is a bitwise test, so a combined TransactionType
							// value matches any of its flags.
							strCond.Add($"Type & {(int) transactionType} <> 0");
						}

						if (dateFrom != DateTime.MinValue)
						{
							strCond.Add("DateCreated >= '" + dateFrom.ToString("yyyy-MM-dd HH:mm:ss") + "'"); // sqlsrv nécessite le string encapsulé par des quotes
						}

						if (dateTo != DateTime.MinValue)
						{
							strCond.Add("DateCreated < '" + dateTo.ToString("yyyy-MM-dd HH:mm:ss") + "'");
						}

						if (amount1 > 0)
						{
							strCond.Add($"amount >= '{amount1}'");
						}

						if (amount2 > 0)
						{
							strCond.Add($"amount <= '{amount2}'");
						}

						if (options.HasFlag(TransactionSearchOptions.NotShipped))
						{
							strCond.Add(" [type] = 1 and ShippingCost != 0 and shippingtracking is null");
						}

						if (options.HasFlag(TransactionSearchOptions.AnonymousOnly))
						{
							strCond.Add(" [type] = 1 and idCustomer is null");
						}

						if (options.HasFlag(TransactionSearchOptions.WithNegativeOnly))
						{
							// les commande d'achat est msie en type transaction plus tard donc certaines ont un montant negatif - exclure ces données
							strCond.Add(" [order].id in (select idOrder from orderline (nolock) where qty < 0)");
						}
                        if (idProducts != null && idProducts.Any())
                        {
                            strCond.Add(" [order].id in (select idOrder from orderline (nolock) where idProduct in (" + String.Join(",", idProducts) + "))");
                        }
                        if (idBrands != null && idBrands.Any())
                        {
                            strCond.Add(" [order].id in (select idOrder from orderline (nolock) where idProduct in (select id from products where idBrand in (" + string.Join(",", idBrands) + ")))");
                        }

						if (idReservation != 0)
						{
							strCond.Add($" IdInternetOrder = {idReservation}");
						}

						if (!string.IsNullOrWhiteSpace(search))
						{
							// The or-clauses are wrapped in parentheses by the join below, so they
							// combine correctly with the other conditions.
							strCond.Add(
								" note like @pSearch or ShippingTracking like @psearch or id in (select idorder from OrderLine (nolock) where [desc] like @pSearch)");
							cmd.Parameters.Add("@pSearch", SqlDbType.VarChar).Value = "%" + search + "%";
						}

						string top = null;
						// A limit of 0 means 500 rows, and NoLimit (-1) means no TOP clause.
						if (limit == 0)
						{
							limit = 500;
						}

						if (limit > 0)
						{
							top = " top " + limit;
						}

						string condition = null;
						if (strCond.Count > 0)
						{
							condition = " where " + string.Join(" and ", strCond.Select(cond => "(" + cond + ")"));
						}

						cmd.CommandText = $"select {top} [order].* from [order] (nolock) {condition} order by [order].id desc";
						using (SqlDataReader dr = cmd.ExecuteReader())
						{
							while (dr.Read())
							{
								Transaction t = new Transaction();
								t.Hydrate(dr);
								invoices.Add(t);
							}
							return invoices;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionLog.Log("Web service", ex);
				throw;
			}
		}

		public void Delete() {
            // Lines must be loaded before the quantities are negated. Otherwise nothing is put
            // back into stock.
            LoadLines(); // si on a fait juste afficher l'objet, on a pas la liste des items dans la facture
            Deleted<Transaction>.DeleteObject(this);
			// replacer dans le cache les produits vendu ou achetés dans cette facture.
			// conserve la qty négative mais inverse le signe, la méthode addQty est conçue pour supporté les qty*-1 au lieu du retour en stock.
			foreach (TransactionLine l in Lines)
			{
				// Negating each line makes AdjustInventory reverse the original stock movement.
				l.Qty = -l.Qty;
			}
			AdjustInventory(null, null);
			using (SqlConnection cn = Sql.GetConnection())
			{
				SqlCommand typeCmd = new SqlCommand("delete from orderline where idOrder = @pId; delete from [order] where id = @pId", cn);
				typeCmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
				typeCmd.ExecuteNonQuery();
			}
			if (IdCustomer != 0)
			{
				Customer cu = Customer;
				if (cu != null)
				{
					if (Type == TransactionType.Sales)
					{
						if (_settingsWeb.EnablePoints)
						{
							if (Stamps > 0 || StampsUsed > 0)
							{
								cu.Points -= (Stamps - StampsUsed);
								cu.Save();
							}
						}

						if (Payment.Get(PaymentMethod.StoreCredit) != 0) Credit.DeleteByTransaction(Id, IdCustomer);
						// enlever paiment interne si il y a lieu
					}
				}
			}

			if (Payment?.GiftToActivate != null)
			{
				// annuler les numéros d'activation (attention peut fonctionner si solde suffisant, à notter à un moment donné)
				foreach (GiftCardInfo g in Payment.GiftToActivate)
				{ 
					 WebSite.GiftTransaction.ReInitialise(g.Number);
				}
			}

			Report.Invalidate(DateCreated);
		}

		public static List<Transaction> FindTransfer(DateTime from, DateTime to, int idStoreFrom, int idStoreTo)
		{
			// exemple: idStore = idStoreFrom idStoreFrom = idStoreTo
			// tableau mensuel des transfert entre chaque emplacement.
			List<Transaction> invoices = new List<Transaction>();
			using (SqlConnection cn = Sql.GetConnection())
			{
				// Type 4 and a strict lower date bound are fixed in this query, so transfers
				// exactly at `from` are excluded.
				using (SqlCommand cmd = new SqlCommand(@"select * from [order] (nolock) where type = 4 and datecreated > @pFrom and dateCreated < @pTo and idStoreTransferTo = @pIdStoreTo and idStore = @pIdStoreFrom order by id desc", cn))
				{
					cmd.Parameters.Add("@pFrom", SqlDbType.DateTime).Value = from;
					cmd.Parameters.Add("@pTo", SqlDbType.DateTime).Value = to;
					cmd.Parameters.Add("@pIdStoreFrom", SqlDbType.Int).Value = idStoreFrom;
					cmd.Parameters.Add("@pIdStoreTo", SqlDbType.Int).Value = idStoreTo;
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							Transaction inv = new Transaction();
							inv.Hydrate(dr);
							inv.LoadLines();
							invoices.Add(inv);
						}
						return invoices;
					}
				}
			}
		}

        public void ChangeStoreTo(int idStore)
		{
			LoadLines();
			// enlever l'inventaire à l'emplaceemnt actuel
			foreach (TransactionLine l in Lines)
			{
				l.Qty = -l.Qty;
			}
			AdjustInventory(null, null);
			foreach (TransactionLine l in Lines)
			{
				l.Qty = -l.Qty;
			}
			// replacer au nouvel emplacement
			IdStore = idStore;
			AdjustInventory(null, null);
			// mettre à jour la transaction
			Sql.ExectSql($"update [order] set idstore = {idStore} where id = {Id}");
		}

		public void SetNote(string note)
		{
			using (SqlConnection cn = Sql.GetConnection())
			{
				using (IDbCommand cmd = Sql.CreateCommand(cn, $"update [order] set note = @pNote where id = {Id}"))
				{
					Sql.AddParameter(cmd, "@pnote", note.ToDbNull());
					cmd.ExecuteNonQuery();
				}
			}
		}

		public void Import()
		{
			// for import
			Tax1 = Math.Round(Lines.Sum(l => l.Tax1), 2);
			Tax2 = Math.Round(Lines.Sum(l => l.Tax2), 2);
			Total = Total;
			using (SqlConnection cn = Sql.GetConnection())
			{
				using (SqlTransaction trans = cn.BeginTransaction())
				{
					try
					{
						// Imported rows take their Id from the object through identity_insert, and
						// always get the default store, POS 0, the default tax code and a fresh
						// commit Guid.
						SqlCommand cmd = new SqlCommand($@"
set identity_insert {TableName} ON;
insert into {TableName} (Id, DateCreated, idCustomer, Amount, Type, idpos, idstore, taxcode, stamps, idcommit,tax1, tax2) 
values (@pId, @pDateCreated,@pIdCustomer,@pAmount, @pType, 0, {Settings.IdStoreDefault}, '{DefautTaxProduct}', 0, @pIdCommit, @pTax1, @pTax2);
set identity_insert {TableName} OFF",
							cn);
						cmd.Transaction = trans;
						cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
						cmd.Parameters.Add("@pDateCreated", SqlDbType.DateTime).Value = DateCreated;
						cmd.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = IdCustomer.ToDbNull();
						cmd.Parameters.Add("@pAmount", SqlDbType.Money).Value = Total;
						cmd.Parameters.Add("@pType", SqlDbType.Int).Value = TypeInt;
						cmd.Parameters.Add("@pTax1", SqlDbType.Money).Value = Tax1;
						cmd.Parameters.Add("@pTax2", SqlDbType.Money).Value = Tax2;
						cmd.Parameters.Add("@pIdCommit", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
						cmd.ExecuteNonQuery();

						foreach (TransactionLine l in Lines)
						{
							cmd = new SqlCommand(@"insert into orderline (idOrder, idProduct, [Desc], qty, UnitPrice, TaxCode, Tax1, Tax2, SubTotal, discount, IdPromotion) 
values (@pIdOrder, @pIdproduct,@pDesc, @pQty, @pUnitPrice, @pTaxCode, @pTax1, @pTax2, @pSubTotal, 0, @pIdPromotion)",
						cn);
                            cmd.Transaction = trans;
							cmd.Parameters.Add("@pIdOrder", SqlDbType.Int).Value = Id;
							cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = l.IdProduct;
							cmd.Parameters.Add("@pDesc", SqlDbType.VarChar).Value = l.Desc.ToDbNull(200);
							if (l.Qty > MaxValueAccepted || l.Qty < -MaxValueAccepted)
							{
								l.Qty = l.Tax1 = l.Tax2 = 0;
							}

							cmd.Parameters.Add("@pQty", SqlDbType.Decimal).Value = l.Qty;
							cmd.Parameters.Add("@pUnitPrice", SqlDbType.Money).Value = l.UnitPrice;
							cmd.Parameters.Add("@pTaxCode", SqlDbType.Char, 1).Value = l.TaxCode;
							cmd.Parameters.Add("@pTax1", SqlDbType.Money).Value = l.Tax1;
							cmd.Parameters.Add("@pTax2", SqlDbType.Money).Value = l.Tax2;
							cmd.Parameters.Add("@pSubTotal", SqlDbType.Decimal).Value = l.SubTotal;
							cmd.Parameters.Add("@pIdPromotion", SqlDbType.Int).Value = l.IdPromotion;
							cmd.ExecuteNonQuery();
						}
						trans.Commit();
					}
					catch (Exception)
					{
						trans.Rollback();
						throw;
					}
				}
			}
		}

		public override string ToString()
		{
			return $"{Type} #{Id} {Total}";
		}

		/// <summary>
		/// Savse a transaction with the ID choosen.
		/// </summary>
		public void SaveInsert()
		{
			bool isNewTransaction;
			_SaveInternal(true, true, out isNewTransaction);
		}

		public void EnsureExtCalculated()
		{
			// Version 3 marks report fields already computed. Older rows are recomputed once from
			// the lines and written back.
			if (Ext.Version != ExtVersionCurrent)
			{
				// cette propriété est utilisée pour des rapport, il ne faut l'utilser dans "Save()" car il peut y avoir des modifications
				// la propriété Ext serait obsolete si on se sert de la méthode "Save"
				LoadLines();
				Ext.NbItems = Lines.Sum(l => GetNbItems(l));
				Ext.SubTotalItemNoGiftCardNoSecurityDeposit = Lines
					.Where(l => l.ProductCode != "CertificatCadeau" && l.ProductCode != "DepotSecurite")
					.Sum(l => l.SubTotal);
				Ext.GiftCardSold = Lines
				.Where(l => l.ProductCode == "CertificatCadeau")
				.Sum(l => l.SubTotal);
				// Only lines with positive qty and unit price count as deposit sold, unlike
				// LoadLines, which also adds qty-0 lines.
				Ext.SecurityDepositSold = Lines
					.Where(l => l.Qty > 0 && l.UnitPrice > 0 && l.ProductCode == "DepotSecurite")
					.Sum(l => l.SubTotal);
				Ext.Refund = Lines.Where(l => l.Qty < 0).Sum(l => l.SubTotal);
				Ext.Discount = Lines.Sum(l => l.Discount);
				// Costs are recomputed only when Ext.Cost is 0, so existing cost values are kept.
				if (Ext.Cost == 0)
				{
					foreach (var trans in Lines)
					{
						var p = trans.Product;
						if (p != null)
						{
							var q = trans.Qty;
							Ext.Cost += q * p.CostMaterial;
							Ext.CostTransport += q * p.CostTransport;
							Ext.CostCustoms += q * p.CostCustoms;
							Ext.CostBuild += q * p.CostBuild;
							Ext.CostLabor += q * p.CostLabor;
						}
					}
				}
				
				Ext.Version = ExtVersionCurrent;
				using (var cn = Sql.GetConnection())
				using (var cmd = Sql.CreateCommand(cn, $"update [order] set ext = @pExt where id = {Id}"))
				{
					Sql.AddParameter(cmd, "@pExt", Util.SerializedJsonNoDefault(Ext));
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// gets the sub total excluding gift card
		/// gift cards need to be deducted for discount, otherwise there could be a negative discount value.
		/// </summary>
		/// <value>The sub total item no gift card.</value>
		public decimal SubTotalItemNoGiftCardNoSecurityDeposit
		{
			get
			{
				// Reading this property can load lines and write to the database the first time.
				EnsureExtCalculated();
				return Ext.SubTotalItemNoGiftCardNoSecurityDeposit;
			}
		}

		public static Transaction FindOldest(TransactionType transactionType)
		{
			using (SqlConnection cn = Sql.GetConnection())
			{
				using (SqlCommand cmd = new SqlCommand($"select top 1 * from {TableName} (nolock) where type = {(int) transactionType} order by id ", cn))
				{
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						if (!dr.Read())
						{
							return null;
						}

						Transaction t = new Transaction();
						t.Hydrate(dr);
						return t;
					}
				}
			}
		}

		/// <summary>
		/// gets or sets a value indicating whether #do not auto refill that use the speed of console purchases.
		/// From PWA REST API//.
		/// </summary>
		/// <value><c>true</c> if #do not auto refill; otherwise, <c>false</c>.</value>
        public bool DoNotAutoRefill { get; set; }

		[DataContract]
		public class Extra
		{
			[DataMember(Order = 1)]
			public Dictionary<int, string> Promotions { get; set; }
			[DataMember(Order = 2)]
			public Customer Customer { get; set; }
			[Obsolete("Moved to base object")]
			[DataMember(Order = 3, EmitDefaultValue = false)]
			public DeliveryOption DeliveryOption { get; set; }
			[DataMember(Order = 5)]
			public bool? HasShippingAddress { get; set; }
			[DataMember(Order = 4)]
			public Address ShippingAddress { get; set; }
			[DataMember(Order = 6, EmitDefaultValue = false)]
			public int IdSupplier { get; set; }
			[DataMember(Order = 7, EmitDefaultValue = false)]
			public Signature Signature { get; set; }
			[DataMember(Order = 8, EmitDefaultValue = false)]
			public float? Score;
			[DataMember(Order = 9, EmitDefaultValue = false)]
			public string DropLocation;

			/// <summary>
			/// Garder track du dépot de garantie consumé (par opposition à la vente de dépot de garantie)
			/// </summary>
			[DataMember(Order = 10, EmitDefaultValue = false)]
			public decimal SecurityDepositUsed;

			[DataMember(Order = 11, EmitDefaultValue = false)]
			public decimal SecurityDepositSold;

			/// <summary>
			/// Permet de lier les remboursemenets aux transactions originales
			/// </summary>
			[DataMember(Order = 12, EmitDefaultValue = false)]
			public List<int> RelatedTransactions;

			[DataMember(Order = 20, EmitDefaultValue = false)]
			public int Version { get; set; }

			[DataMember(Order = 21, EmitDefaultValue = false)]
			public decimal SubTotalItemNoGiftCardNoSecurityDeposit;

			[DataMember(Order = 22, EmitDefaultValue = false)]
			public int NbItems;

			[DataMember(Order = 23, EmitDefaultValue = false)]
			public decimal Refund { get; set; }

			[DataMember(Order = 24, EmitDefaultValue = false)]
			public decimal Cost;

			[DataMember(Order = 25, EmitDefaultValue = false)]
			public decimal CostTransport;

			[DataMember(Order = 26, EmitDefaultValue = false)]
			public decimal CostCustoms;

			[DataMember(Order = 27, EmitDefaultValue = false)]
			public decimal CostLabor;

			[DataMember(Order = 28, EmitDefaultValue = false)]
			public decimal CostBuild;

			[DataMember(Order = 29, EmitDefaultValue = false)]
			public decimal GiftCardSold;

			[DataMember(Order = 30, EmitDefaultValue = false)]
			public decimal Discount;

			/// <summary>
			/// In case promocode is deleted
			/// </summary>
			/// <value>The promo codes.</value>
			[DataMember(Order = 31, EmitDefaultValue = false)]
			public List<string> PromoCodes { get; set; }
		}
	}
}
