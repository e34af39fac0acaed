using Oblelor;
using Oblelor.Api;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Web;

namespace WebSite.Api {
	/// <summary>
	/// Renders an order status page as HTML, gated by a pass computed from the order. It is not
	/// reusable because the current context is kept in a field for Error.
	/// </summary>
	public class ApiReservation : IAjaxHandler {
		private const string StyleProductAmount = "text-align: right; white-space: nowrap;padding-left: 1.2rem; ";

		public bool IsReusable => false;

		public string HandlerPath => "reservation";

		/// <summary>
		/// Set at the start of each request so Error writes to that request's response.
		/// </summary>
		private HttpContext _context;

		public void ProcessRequest(HttpContext context) {
			_context = context;
			try {
				// Sortie en HTML.
				HttpResponse response = context.Response;
				response.ContentType = "text/html";

				// Chercher la réservation
				string idOrder = context.Request.QueryString["idOrder"];
				if (string.IsNullOrWhiteSpace(idOrder)) {
					Error("Missing id / Id manquant");
					return;
				}

				// A non-numeric idOrder is looked up as id 0.
				int id = Util.StrToInt(idOrder, 0);
				InternetOrder order = InternetOrder.Select(id);
				if (order == null) {
					Error(string.Format("Reservation not found / réservation non trouvé. #{0}", id));
					return;
				}

				// Vérifier la sécurité
				string pass = context.Request.QueryString["pass"];
				if (string.IsNullOrWhiteSpace(pass)) {
					Error("Missing pass / pass manquant");
					return;
				}

				// The pass must equal the order's computed value exactly. The order is loaded
				// first because the pass derives from it.
				if (pass != order.ComputePass()) {
					Error("Wrong pass / pass invalid");
					return;
				}

				// Langue de rendu
				Customer customer = order.Customer;
				// Language comes from the customer, or else the default setting. It must be set
				// before any translated text is produced.
				if (customer != null) {
					Translation.Lang = customer.Lang;
				} else {
					Translation.Lang = Pos.Shared.Settings.Current.LangDefault;
				}

				// Comment message
				if (context.Request.HttpMethod == "POST" && customer != null) {
					string message = context.Request.Form["msg"];
					// Only an order with a customer accepts posts. A message equal to the last
					// note is skipped, so a resubmitted form does not add it twice.
					if (!string.IsNullOrWhiteSpace(message) && order.MessagesOrNotes?.LastOrDefault()?.Text != message) {
						MessageOrNote messageOrNote = new MessageOrNote { Text = message, IsCustomer = true };
						order.AddNote(messageOrNote);
						// The note is saved before the email goes out, so it persists even if
						// sending fails. A send error is stored on the note and saved again.
						order.Save("ReservationMessageAdd");

						// Envoyer un email pour confirmer le message
						SendEmail.Send(order.GetUrlEmail(false), messageOrNote.Tag, new[] { new MailAddress(Pos.Shared.Settings.Current.Email, Pos.Shared.Settings.Current.Name) }, order.IdStr + " Msg: " + Util.StringTrimMaxLength(message, 30), out var error);
						if (!string.IsNullOrWhiteSpace(error)) {
							messageOrNote.EmailError = error;
							order.Save("error sending email");
						}
					}
				}

				// Rendu
				bool hideProducts = Util.StrToBool(context.Request.QueryString["hideProducts"]);

				// Affichage compteur
				int pourcentMax = 3 + order.NbItems;
				int pourcent = 1;
				string extension = null;
				bool hideQuantity = false;
				string stateKey;
                if (order.Status == InternetOrderStatus.Cart) {
                    stateKey = "ReservationStateCart";
				} else if (order.Status == InternetOrderStatus.Delivered) {
					pourcent = pourcentMax;
					stateKey = "ReservationStateReady";
					if (order.IsShipping) {
						stateKey = "ReservationStateShipped";
					}
                } else if (order.NbItemsChecked == 0L) {
					stateKey = "ReservationStateReceived";
				} else if (order.NbItemsChecked == order.NbItems) {
					stateKey = "ReservationStateReady";
					pourcent = pourcentMax - 1;
					hideQuantity = true;
				} else {
					stateKey = "ReservationStatePreparation";
					// Appended to the state label in the title and status line, for example ":
					// 2/4".
					extension = $": {order.NbItemsChecked}/{order.NbItems}";
					pourcent += (int)order.NbItemsChecked;
				}

				// Mode update donc cacher les quantités dans le header
				if (hideProducts) {
					stateKey = "ReservationStateUpdate";
					extension = null;
				}

				response.Write("<!DOCTYPE html>\r\n<html lang=\"" + Translation.Lang + "\">\r\n<head>");

				// The message key joins state and delivery option, for example
				// ReservationStateReadyDeliveryMsg. DeliveryPlanned shares the Delivery text, and
				// an empty translation skips the message.
				string state2 = hideQuantity ? "Ready" : "Preparation";
				string delivery2 = order.Delivery.ToString();
				if (delivery2 == nameof(DeliveryOption.DeliveryPlanned)) {
					delivery2 = nameof(DeliveryOption.Delivery);
				}
				string text = Translation.GetText("ReservationState" + state2 + delivery2 + "Msg");
				if (!string.IsNullOrWhiteSpace(text)) {
					if (order.Delivery == DeliveryOption.Drop) {
						// For Drop orders the text is a format string whose {0} takes the drop
						// location.
						text = string.Format(text, order.DropLocation);
					}

					// Any ##NIP## in the message is replaced with the pickup code.
					text = text.Replace("##NIP##", order.PickupNip.ToString());
				}

				// The span puts the message first in the body, with styles hiding it from view,
				// including mso-hide for Outlook.
				response.Write(@"
		<meta http-equiv=""Content-Type"" content=""text/html; charset=UTF-8""/>
		<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
	<title>" + Translation.GetText("PurchaseOrder") + ' ' + order.IdStr + ' ' + Translation.GetText(stateKey) + extension + @"</title>
</head>
<body>

" + $@"<span style=""color: transparent; display: none; height: 0; opacity: 0; overflow: hidden; mso-hide: all; visibility: hidden; width: 0;"">{text}</span>" + @"
	<div style=""width: 600px;max-width:100%;margin-left: auto; margin-right: auto;font-family:-apple-system,BlinkMacSystemFont,Segoe UI,Helvetica,Arial,sans-serif"">");

				// Logo de la boutique
				int idStore = order.IdStore;
				// An order with store 0 uses the default store for the logo and the tax numbers.
				if (idStore == 0) {
					idStore = Pos.Shared.Settings.Current.IdStoreDefault;
				}
				Store store = GlobalDb.DefaultNotNull.Stores.Get(idStore);
				response.Write("<table style=\"width: 100%;\" cellspacing=\"0\">\r\n" +
					"\t\t\t<tr>\r\n" +
					"\t\t\t\t<td style=\"text-align: center; width: 50%\">\r\n" +
					"\t\t\t\t\t<img style=\"width: 100%\" id=\"logo-store\" src=\"" + store.UrlLogo + $@""" alt=""{HttpUtility.HtmlEncode(Pos.Shared.Settings.Current.Name)}""/>
				</td>
				<td style=""text-align: right"">
					<div  style=""width: 100%;padding: 20px 0; font-weight: bold; font-size: 20px;"">{Translation.GetText("InternetOrderTitle")}</div>
					<div>{Translation.GetText("PurchaseOrder")} {order.IdStr}</div>
				</td>
			</tr>
		</table>");

				// Barre de pourcentage
				context.Response.Write($@"
		<div style=""width: 100%; border: 1px solid #ccc; border-radius: 5px; margin: 20px 0"">
			<div style=""background-color: rgb(3, 173, 3); width: {pourcent * 100 / pourcentMax}%; border-top-left-radius: 5px; border-bottom-left-radius: 5px; line-height: 8px"">&nbsp;</div>
		</div>

		<div style=""text-align: right"">
			{Translation.GetText("ReservationState")}: <b>{Translation.GetText(stateKey)}{extension}</b>
		</div>


		<table style=""width: 100%; background-color: #f4f4f4; padding:20px; margin:20px 0"" cellspacing=""0"">
			<tr>
				<td style=""width: 50%"">
					{HtmlEncodeWithBr(customer?.Name)}
					{HtmlEncodeWithBr(customer?.Email)}
					{HtmlEncodeWithBr(Util.PhoneNumberFormatting(customer?.Phone))}
					{HtmlEncodeWithBr(Util.PhoneNumberFormatting(customer?.Cell))}

				</td>
				<td>");

				// The right column holds the shipping address only for shipped orders. Otherwise
				// the cell is left empty.
				if (order.IsShipping) {
					context.Response.Write("<b>" + Translation.GetText("Shipping") + ":</b>" + "<br />" + order.GetEffectiveShippingAddress().ToHtml());
				}

				context.Response.Write(@"</td>
			</tr>
		</table>");

				// Générer les messages
				bool showMsgLink = Util.StrToBool(context.Request.QueryString["showMsgLink"]);
				bool showMsgForm = Util.StrToBool(context.Request.QueryString["msg"]);
				// Lists only customer messages and notes flagged as visible to the customer.
				var messages = order.MessagesOrNotes?.Where(m => m.IsCustomer || m.IsVisibleToCustomer);

				context.Response.Write("<div  style=\"width: 100%;padding: 20px 0; font-weight: bold; font-size: 20px;\">" + Translation.GetText("Communication") + "</div>");
				if (!string.IsNullOrWhiteSpace(text)) {
					context.Response.Write("<div id=\"ReservationStatePreparationMsg\">" + text + "</div>");
				}

				if (messages != null) {
					foreach (MessageOrNote messageOrNote in messages) {
						if (!string.IsNullOrWhiteSpace(messageOrNote.Text)) {
							context.Response.Write("<p>" +
							                       "<span style=\" color: black; font-weight: bold;\">");
							if (messageOrNote.IsCustomer) {
								context.Response.Write(HttpUtility.HtmlEncode(customer?.Name) ?? "");
							} else {
								context.Response.Write(HttpUtility.HtmlEncode(messageOrNote.Employee) ?? "");
							}

							context.Response.Write("</span> " +
							                       "<span style=\"color: darkgray; font-style: italic;\">" + HttpUtility.HtmlEncode(Util.DateTimeToString(messageOrNote.Date.ToLocalTime())) + "</span>" +
							                       "<br />" +
							                       "\"" + UtilWeb.TextToHtml(messageOrNote.Text) + "\"" +
							                       "</p>");
						}
					}
				}

				// The link wins over the form when both flags are set. It reopens the email URL
				// with msg=true, which shows the form.
				if (showMsgLink) {
					context.Response.Write("" +
					                       $"<a style=\"font-weight:bold; margin:10px\" href=\"{order.GetUrlEmail(false)}&msg=true\">{HttpUtility.HtmlEncode(Translation.GetText("LeaveMessage"))}</a>" +
					                       "");
				} else if (showMsgForm) {
					// The form posts back to the same URL, so idOrder and pass stay in the query.
					context.Response.Write(
						$@"<form method=post action=""{HttpUtility.HtmlEncode(context.Request.Url.ToString())}""><textarea id=msg name=msg rows=3 style=""width:100%; margin-bottom:20px"" autofocus=true></textarea>" +
						$"<button style=\"padding: 5px 10px\">{HttpUtility.HtmlEncode(Translation.GetText("Send"))}</button>");
				}

				if (!hideProducts) {
					List<OrderLine> reserved = new List<OrderLine>();
					List<OrderLine> inStock = new List<OrderLine>();
					List<OrderLine> outStock = new List<OrderLine>();
					// Each line lands in exactly one group. Reserved is checked first, then in
					// stock at order time or now, and everything else is waiting. A line without a
					// product is always waiting.
					foreach (OrderLine orderLine in order.Lines) {
						if (orderLine.Reserved) {
							reserved.Add(orderLine);
						} else if (orderLine.Product is { } p && (orderLine.WasInStockAtTimeOfOrder || p.IsInStock(order))) {
							inStock.Add(orderLine);
						} else {
							outStock.Add(orderLine);
						}
					}

					if (reserved.Count > 0) {
						context.Response.Write($"<div  style=\"width: 100%;padding: 20px 0; font-weight: bold; font-size: 20px;\">{Translation.GetText("ReservationStateReady")}</div>");

						foreach (OrderLine orderLine in reserved) {
							context.Response.Write(RenderOrderLine(orderLine));
						}
					}

					if (inStock.Count > 0) {
						context.Response.Write($"<div  style=\"width: 100%;padding: 20px 0; font-weight: bold; font-size: 20px;\">{Translation.GetText("ItemPreparing")}</div>");
						foreach (OrderLine orderLine in inStock) {
							context.Response.Write(RenderOrderLine(orderLine));
						}
					}

					if (outStock.Count > 0) {
						context.Response.Write($"<div  style=\"width: 100%;padding: 20px 0; font-weight: bold; font-size: 20px;\">{Translation.GetText("ItemWaiting")}</div>");

						foreach (OrderLine orderLine in outStock) {
							context.Response.Write(RenderOrderLine(orderLine));
						}
					}

					context.Response.Write(@"<hr />
	
			<div id=""section-totals"" class=""section-summary"" style=""text-align: right"">
				<table style=""margin-left: auto"">");

					// Deductions are shown as negative amounts, and rows that are zero are
					// omitted.
					if (order.GlobalDiscount != 0M) {
						response.Write(@"<tr id=""GlobalDiscount"">
						<td>" + Translation.GetText("GlobalDiscount") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(-order.GlobalDiscount, false, false) + @"</td>
					</tr>");
					}

					if (order.AmountPayWithPoints != 0M) {
						response.Write(@"<tr id=""PaymentFidelityPoints"">
						<td>" + Translation.GetText("PaymentFidelityPoints") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(-order.AmountPayWithPoints, false, false) + @"</td>
					</tr>");
					}

					response.Write(@"<tr id=""subtotal"" style=""font-weight: bold"">
						<td>Sous-total</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.SubTotalItem, false, false) + @"</td>
					</tr>");
					if (order.PreparationFee != 0M) {
						response.Write(@"<tr id=""preparationFee"">
						<td>" + Translation.GetText("PreparationFee") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.PreparationFee, false, false) + @"</td>
					</tr>");
					}

					if (order.IsShipping) {
						response.Write(@"<tr id=""shipping"">
						<td>" + Translation.GetText("Shipping") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.ShippingCost, false, false) + @"</td>
					</tr>");
					}

					response.Write(@"<tr id=""tax1"">
						<td>" + Translation.GetText("Tax1") + " #" + store.Tax1 + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.Tax1, false, false) + @"</td>
					</tr>
					<tr id=""tax2"">
						<td>" + Translation.GetText("Tax2") + " #" + store.Tax2 + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.Tax2, false, false) + @"</td>
					</tr>
					<tr id=""total"" style=""font-weight: bold"">
						<td>Total</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.Total, false, false) + @"</td>
					</tr>
				</table>
			</div>");

					// Shown only when a deposit was taken, with the balance as Total minus
					// deposit. For example, a total of 100.00 with a 25.00 deposit shows 75.00 to
					// pay.
					if (order.SecurityDepositMade != 0M) {
						response.Write(@"<hr><div id=""section-payments"" class=""section-summary""><table>");
						if (order.SecurityDepositMade != 0M) {
							response.Write(@"<tr>
						<td>" + Translation.GetText("SecurityDeposit") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.SecurityDepositMade, false, false) + @"</td>
					</tr>");
						}

						response.Write(@"<tr class=b>
						<td>" + Translation.GetText("CartTotalToPay") + @"</td>
						<td style=""" + StyleProductAmount + @""">" + Util.AmountToCurrency(order.Total - order.SecurityDepositMade, false, false) + @"</td>
					</tr>");
						response.Write("</table></div>");
					}
				}

				// The pickup code appears only for Eat orders, and not when it is 0.
				if (order.Delivery == DeliveryOption.Eat && order.PickupNip != 0) {
					context.Response.Write($"{Translation.GetText("PickupNip")}: <code style=\"font-weight:bold; font-size:1.3em\">{order.PickupNip}</code>");
				}

				context.Response.Write(@"</div>");

				// Template CSS
				context.Response.Write(@"<style>
                    td {vertical-align: top;font-size: 14px;line-height: 18px;font-family: Arial, sans-serif}
                .section-summary td { text-align: right;text-align: right; width: 100%; }

");
				// An optional stylesheet at the site root is inlined into the style block. When
				// the file is absent, nothing is added.
				string pathScss = context.Server.MapPath("/css/oblelor-custom-invoice.css");
				if (File.Exists(pathScss)) {
					context.Response.Write(File.ReadAllText(pathScss));
				}

				context.Response.Write(@"</style></body></html>");
			} catch (Exception e) {
				ExceptionLog.Log("Error while rendering reservation", e);
				throw;
			}
		}

		/// <summary>
		/// Renders one order line as a table row with quantity, picture, title with details and
		/// amount.
		/// </summary>
		private string RenderOrderLine(OrderLine orderLine) {
			StringBuilder stringBuilder = new StringBuilder();

			string quantity = String.Empty;
			Product product = orderLine.Product;

			// A quantity of 1 is left blank and a weight gets "Kg". A short count gets " X", so 3
			// becomes "3 X".
			if (orderLine.Quantity != 1) {
				quantity = Util.DecimalToString(orderLine.Quantity, false);
				if (product is { SaleByWeight: true }) {
					quantity += "Kg";
				} else if (quantity.Length <= 2) {
					quantity += " X";
				}
			}

			// Quantity text of up to four characters is bold; longer text such as a decimal weight
			// is not.
			stringBuilder.Append(@"<table style=""width: 100%;"">
			<tr>
				<td style=""width:50px;text-align: center; " + (quantity.Length <= 4 ? "font-weight: bold" : "") + @""">" + quantity);

			stringBuilder.Append(@"</td>
				<td style=""width:90px"">");

			if (product?.PictureId != 0) {
				stringBuilder.Append("<img src=\"" + product?.GetPictureUrl(80) + "\" alt=\"" + HttpUtility.HtmlEncode(product?.Title ?? "") + "\">");
			} else {
				stringBuilder.Append("&nbsp;");
			}

			// The override title is used only when it is set and differs from the product's full
			// title. Otherwise the product title with brand is used, then the line's own title.
			bool titleUpdated = orderLine.TitleOverride != null && orderLine.TitleOverride != orderLine.Product?.GetTitleFull(null);
			stringBuilder.Append(@"</td>
				<td>
					" + (titleUpdated == true ? orderLine.TitleOverride : (product?.TitleWithBrand ?? orderLine.Title)));
			List<string> specificationsHtml = Oblelor.Products.ProductSpecification.SpecificationsToHtml(orderLine.Specifications, GlobalDb.DefaultNotNull.Specifications);
			if (specificationsHtml != null) {
				foreach (var specification in specificationsHtml) {
					stringBuilder.Append("<br>" + specification);
				}
			}

			if (Pos.Shared.Settings.Current.PrintProductCode) {
				stringBuilder.Append("<br /><span style=\"color: darkgray\">" + product?.Code + "</span>");
			}

			if (Pos.Shared.Settings.Current.InvoicePrintProductCategory) {
				stringBuilder.Append("<br /><span style=\"color: darkgray\">" + product?.CategoryStr + "</span>");
			}

			if (Pos.Shared.Settings.Current.DisplayProductBarcode) {
				var barcode = product?.BarCode;
				// Prefix barcodes are never displayed.
				if (!string.IsNullOrWhiteSpace(barcode) && !product.IsBarcodePrefix) {
					stringBuilder.Append("<br /><span style=\"color: darkgray\">" + barcode + "</span>");
				}
			}

			stringBuilder.Append(@"</td><td style=""text-align: right; white-space: nowrap;padding-left: 1.2rem; "" style=""white-space:nowrap;text-align:right"">");
			// With a discount, the pre-discount amount (SubTotalDisplay + Discount) is struck
			// through above the net. For example, 20.00 with a 5.00 discount shows 25.00 struck,
			// then 20.00.
			if (orderLine.Discount != 0M) {
				stringBuilder.Append("<div style=\"text-decoration: line-through;\">");
				stringBuilder.Append(Util.AmountToCurrency(orderLine.SubTotalDisplay + orderLine.Discount, false, false));

				stringBuilder.Append("</div><div style=\"color: #C12345;\">");
				stringBuilder.Append(Util.AmountToCurrency(orderLine.SubTotalDisplay, false, false));
				stringBuilder.Append("</div>");
			} else {
				stringBuilder.Append(Util.AmountToCurrency(orderLine.SubTotalDisplay, false, false));
			}

			stringBuilder.Append(@"
				</td>
			</tr>
		</table>");

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns null for blank input, so the slot stays empty with no stray &lt;br&gt;.
		/// </summary>
		private string HtmlEncodeWithBr(string input) {
			if (string.IsNullOrWhiteSpace(input)) {
				return null;
			}

			return HttpUtility.HtmlEncode(input) + "<br>";
		}

		public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
			return this;
		}
		
		/// <summary>
		/// Replaces any output written so far with the message and a 500 status, then ends the
		/// response.
		/// </summary>
		private void Error(string error) {
			_context.Response.StatusCode = 500;
			_context.Response.ClearContent();
			_context.Response.Write(error);
			_context.Response.End();
		}
	}
}
