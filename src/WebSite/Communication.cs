using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite {
	/// <summary>
	/// Protobuf field orders 1 to 6 define the stored binary layout in the communications table.
	/// Renumbering them breaks rows that are already saved.
	/// </summary>
	[DataContract]
	public class Communication
	{
		/// <summary>
		/// The backing fields are hidden from JSON. JSON goes through the properties instead, so
		/// empty fields show the built-in defaults.
		/// </summary>
		[JsonIgnore]
		[DataMember(Order = 3)]
		private string _htmlFr;
		[JsonIgnore]
		[DataMember(Order = 4)]
		private string _htmlEn;
		[JsonIgnore]
		[DataMember(Order = 5)]
		private string _titleFr;
		[JsonIgnore]
		[DataMember(Order = 6)]

		private string _titleEn;
		/// <summary>
		/// Communication id
		/// </summary>
		[DataMember(Order = 1)]

		public CommunicationType Id { get; set; }

		/// <summary>
		/// Enable 
		/// </summary>

		[DataMember(Order = 2)]

		public bool Enable { get; set; }

		[JsonProperty]

		public string TitleFr
		{
			get
			{
				// An empty or whitespace stored title falls back to a built-in default for its
				// type. Types without a default return the stored value as is.
				if (string.IsNullOrWhiteSpace(_titleFr))
					switch (Id)
					{
						case CommunicationType.LostPassword:
							return "Mot de passe";
						case CommunicationType.AbandonCart:
							// Placeholders such as {0} or {3:title} are left as raw text here and
							// are filled in wherever the message is rendered.
							return "Avez-vous oublié quelque chose? {0}";
						case CommunicationType.GiftCard:
							return "Carte cadeau virtuelle";
						case CommunicationType.Restock:
							return "Les {3:title} sont de retour!";
						case CommunicationType.SupplierPassword: return "Site web des fournisseurs";
					}
				return _titleFr;
			}
			set
			{
				_titleFr = value;
			}
		}
		[JsonProperty]

		public string TitleEn
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_titleEn))
					switch (Id)
					{
						case CommunicationType.LostPassword:
							return "Password";
						case CommunicationType.AbandonCart:
							return "Did you forgot something? {0}";
						case CommunicationType.GiftCard:
							return "Virtual gift card";
						case CommunicationType.Restock:
							return "{3:title} are back!";
						case CommunicationType.SupplierPassword: return "Supplier website";
                        
                    }
				return _titleEn;
			}
			set
			{
				_titleEn = value;
			}
		}
		[JsonProperty]

		public string HtmlFr
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_htmlFr))
					switch (Id)
					{
						case CommunicationType.LostPassword:
							return @"Une requ&ecirc;te &agrave; &eacute;t&eacute; &eacute;ffectu&eacute; pour changer votre mot de passe.<br /><br /><a href=""/fr/Account.aspx"">Assigner un nouveau mot de passe</a>";
						case CommunicationType.AbandonCart:
							// The cart URL is computed on each read, so this default is not fixed
							// text.
							return @"Vous avez oublié <a href='" + OnlineCart.GetCartUrl("fr") + @"'>votre panier d&rsquo;achat</a>. Avez-vous des questions ou besoin d'aide?";
						case CommunicationType.GiftCard:
							return @"<span style=""font-size: 14pt;""><strong>Carte cadeau virtuelle de {3:amount}$</strong></span><br /><br />
<div style=""border: 1px solid black; width: 250px; text-align: center; padding: 10px; border-radius: 10px;""><img src=""/api/barcode?data={3:barcode}&amp;width=200&amp;height=50"" /><br /><br /><tt>{3:barcode}</tt></div>
<p>Pr&eacute;voir un d&eacute;lai de 24 hr avant l'utilisation en ligne ou appeler en magasin.</p>";
						case CommunicationType.Restock:
							return @"Vous avez demand&eacute; d'&ecirc;tre inform&eacute; lorsque les&nbsp;<a href=""{3:url}""><strong>{3:title}</strong></a> seraient de retour en inventaire.<br /><br /> <a href=""{3:url}""><img src=""{3:image}"" title=""{3:title}"" /></a>";
                        case CommunicationType.PromotionOnCart: return @"Bonjour {2}, vous avez mis au panier un produits <a href=""" + OnlineCart.GetCartUrl("fr") + @""">{2:Product}</a>. Pour vous faire plaisir, {3:Company} vous offre:&nbsp;<br /><br />{3:PromoText}<br /><br />Vous avez jusqu'au {3:PromoDate} pour en profiter!";
                        case CommunicationType.SupplierPassword: return @"Bienvenue {0} dans la section fournisseur.<br /><br />Pour vous <a href=""/Fournisseur/{1}"">assigner un mot de passe</a>.";
                       
                    }
				return _htmlFr;
			}
			set
			{
				_htmlFr = value;
			}
		}
		[JsonProperty]

		public string HtmlEn
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_htmlEn))
					switch (Id)
					{
						case CommunicationType.LostPassword:
							return @"You receive this email because a request was made to modify your password.<br /><br /><a href=""/en/Account.aspx"">Assign a new password</a>";
						case CommunicationType.AbandonCart:
							return @"You forgot <a href='" + OnlineCart.GetCartUrl("en") + @"'>your shopping cart</a>. Do you have any questions or need help?";
						case CommunicationType.GiftCard:
							return @"<span style=""font-size: 14pt;""><strong>Virtual gift card {3:amount}$</strong></span><br /><br />
<div style=""border: 1px solid black; width: 250px; text-align: center; padding: 10px; border-radius: 10px;""><img src=""/api/barcode?data={3:barcode}&amp;width=200&amp;height=50"" /><br /><br /><tt>{3:barcode}</tt></div>
<p>Please allow 24 hours because the card is valid online or call in store.</p>";
						case CommunicationType.Restock:
							return @"You have request to be notified when <a href=""{3:url}""><strong>{3:title}</strong></a> are back in stock.<br /><br /> <a href=""{3:url}""><img src=""{3:image}"" title=""{3:title}"" /></a>";
                        case CommunicationType.PromotionOnCart: return @"Hi {2}, you have added in your cart <a href=""" + OnlineCart.GetCartUrl("en") + @""">{2:Product}</a>. To make you happy, {3:Company} offer you <br /><br />{3:PromoText}<br /><br />You have until {3:PromoDate} to enjoy the offer!";
                        case CommunicationType.SupplierPassword: return @"Welcome {0} to the supplier section.<br /><br />Please <a href=""/Fournisseur/{1}"">assign a password</a>.";
                    }
				return _htmlEn;
			}
			set
			{
				_htmlEn = value;
			}
		}

		/// <summary>
		/// Chooses the language from Translation.IsFrench rather than from the customer's own
		/// language.
		/// </summary>
		public string Title
		{
			get
			{
				if (!Pos.Shared.Translation.IsFrench)
					return TitleEn;
				return TitleFr;
			}
		}

		public string Html
		{
			get
			{
				if (!Pos.Shared.Translation.IsFrench)
					return HtmlEn;
				return HtmlFr;
			}
		}

		

		public void Save()
		{
			using (var connection=Sql.GetConnection())
			{
				// Does an update first, then inserts only when no row changed, so one id keeps at
				// most one row. Two saves running at once could both insert.
				var command = new System.Data.SqlClient.SqlCommand(@"update communications set data = @pdata where id = @pid
                                      if @@rowcount = 0                                   
                                         insert into communications (id, data) values (@pId, @pdata)",connection);
				command.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = this.Id;
				// The whole object, including each Id, is stored as a protobuf blob.
				command.Parameters.Add("@pData", System.Data.SqlDbType.Binary).Value = Serialized();
				command.ExecuteNonQuery();
			}
		}

		private byte[] Serialized()
		{
			var memory = new System.IO.MemoryStream();
			ProtoBuf.Serializer.Serialize<Communication>(memory, this);
			return memory.ToArray();
		}

		private static Communication Deserialize(byte[] data)
		{
			var memory = new System.IO.MemoryStream(data);
			return ProtoBuf.Serializer.Deserialize<Communication>(memory);
		}

		public static Communication Select(CommunicationType id)
		{
			using (var connection = Sql.GetConnection())
			{
				// When no row exists, a blank communication is returned, so callers always get an
				// object whose texts fall back to the defaults.
				var command = new System.Data.SqlClient.SqlCommand(@"select data from communications (nolock) where id = @pId", connection);
				command.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
				using (var reader = command.ExecuteReader())
				{
					if (reader.Read())
					{

						// A NULL data column would fail this cast.
						return Deserialize((byte[])reader[0]);
					}
					else
						return new Communication() {  Id = id, HtmlFr=string.Empty};
				}
			}
		}

        /// <summary>
		/// Send email to customer email...
		/// </summary>
		public SendMailStatus Send(Pos.Shared.Customer customer, Dictionary<string,string> extraQueryString, out string error)
		{

			return Send(customer,customer.IsEnglish, extraQueryString,out error);
		}

        /// <summary>
		/// Send email to customer email...
		/// </summary>
		public SendMailStatus Send(Pos.Shared.Customer customer, out string error)
		{

			return Send(customer, customer.IsEnglish,null, out error);
		}

		/// <summary>
		/// Returns ErrorInvalidEmail when the address is missing. Any exception is logged and
		/// turned into ErrorInternal, with the message placed in error.
		/// </summary>
		public SendMailStatus Send(Pos.Shared.Customer customer,bool isEnglish, Dictionary<string,string> extraQueryString, out string error)
		{

			try
			{
				if (string.IsNullOrWhiteSpace(customer.Email))
				{
					error = "NO EMAIL";
					return SendMailStatus.ErrorInvalidEmail;
				}
                // When the shop is not bilingual, English requests are forced to French.
                if (isEnglish && !Pos.Shared.Settings.Current.Bilingual)
                    isEnglish = false;
                // The email body is rendered from this site URL. For example, customer 42 and
                // communication 3 in French give
                // "/fr/emails/?idCustomer=42&idCommunication=3&lang=fr".
                string url = $"/{(isEnglish?"en":"fr")}/emails/?idCustomer={customer.Id}&idCommunication={(int)this.Id}&lang={(isEnglish ? "en" : "fr")}";
                if (extraQueryString != null)
                    foreach (var query in extraQueryString)                    
                        url += "&" + query.Key + "=" + System.Web.HttpUtility.UrlEncode(query.Value);
                
                // Each send adds the customer as a dynamic recipient of the campaign tied to this
                // communication type. The returned guid then goes to SendEmail.
                var guid = Newsletter.Campaign.Select(Id).AddDynamicRecipient(customer,null);
                return SendEmail.Send(url, guid, SendEmail.SplitEmail(customer.Email, customer.Name), null, out error);

			}
			catch (Exception ex)
			{
				ExceptionLog.Log($"Error while sending communication {this.Id} to {customer}", ex);
				error = ex.Message;
				return SendMailStatus.ErrorInternal;
			}
		}

		/// <summary>
		/// This is fire-and-forget. A null customer is ignored, and the status and error from the
		/// send are thrown away.
		/// </summary>
		public void SendAsyc(Pos.Shared.Customer customer,Dictionary<string,string> extraQueryString=null)
		{
			if (customer == null)
				return;
			System.Threading.Tasks.Task.Factory.StartNew(() =>
				{
					string error;
					this.Send(customer, extraQueryString, out error);
				});
		}

		/// <summary>
		/// Runs in the background, reusing the customer email URL with the supplier's id. Errors
		/// are only logged.
		/// </summary>
		public void SendSupplier(Pos.Shared.Category supplier,bool isEnglish = false)
		{
			System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				try
				{
					
					SendEmail.Send(
						$"/{(isEnglish ? "en" : "fr")}/emails/?idCustomer={supplier.Id}&idCommunication={(int)this.Id}",
						SendEmail.SplitEmail(supplier.Email,supplier.Title), null);
				}
				catch (Exception ex)
				{
					ExceptionLog.Log($"Error while sending communication {this.Id} to {supplier}", ex);
				}
			});
		}
        
    }
}
