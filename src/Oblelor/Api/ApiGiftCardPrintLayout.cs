using System.Text;
using WebSite;

namespace Oblelor.Api
{
	public class ApiGiftCardPrintLayout : ApiStream<ApiGiftCardPrintLayout.GiftParameter>
	{
		public const string Url = "/api/gift-card/print-layout";

		const string Header = @"<html>
<head><meta charset=""UTF-8""></head>
<body>
<div id=appGiftCard>";
		const string Footer = @"
</div>
<script src=""https://cdn.jsdelivr.net/npm/vue@2""></script>
	<script>
		    var queryParams = window.location.search.substr(1).split('&').reduce(function (q, query) {
  var chunks = query.split('=');
  var key = chunks[0];
  var value = decodeURIComponent(chunks[1]).replace(/\+/g, ' ');
  value = isNaN(Number(value))? value : Number(value);
  return (q[key] = value, q);
}, {});

        var app = new Vue({
			el:'#appGiftCard',
			data: {
				email:null,
				from: null,
                to: null,
				message: null,
                date: null,
				amount: 10,
				barcode:1234567890,
            },
            computed: {
                urlBarcode: function() {
					return '/api/barcode?data=' + this.barcode + '&width=200&height=50';
                } 
            },
			mounted: function () {
				this.email = queryParams['email'];
				this.from = queryParams['from'];
                this.to = queryParams['to'];
				this.message = queryParams['message'];
				this.amount = queryParams['amount'];
                this.barcode = queryParams['barcode'];
                this.date = queryParams['date'];
            },
            methods: {

            }
        })

    </script>
    </body>
</html>";
		
		public ApiGiftCardPrintLayout() : base(Url)
		{
		}

		/// <summary>
		/// The page is three writes in a fixed order: the opening markup, the stored gift card
		/// template, then the closing script. The script fills the Vue data from query string
		/// parameters, and the template must land inside the appGiftCard element opened by Header.
		/// </summary>
		public override void Process(GiftParameter input)
		{
			SetContentType("text/html");
			WriteString(Header);

			Communication communication = Communication.Select(CommunicationType.GiftCardPdf);
			WriteString(communication.Html);

			WriteString(Footer);
		}

		private void WriteString(string value)
		{
			// UTF-8 matches the charset declared in Header.
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			if (bytes.Length == 0) return; // Mono's response stream refuses an empty write
			this.OutputStream.Write(bytes, 0, bytes.Length);
		}

		public class GiftParameter
		{
			public string Lang;
		}
	}
}
