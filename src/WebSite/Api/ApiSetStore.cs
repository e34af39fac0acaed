using Oblelor;
using Oblelor.Api;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;

namespace WebSite.Api {
	/// <summary>
	/// Sélection de la boutique, à utiliser en mode Ecommerce
	/// </summary>
	public class ApiSetStore : ApiEcommerce<ApiSetStore.SetStoreRequest, int> {
		public ApiSetStore() : base("api/store/set") {
		}

		public class SetStoreRequest {
			public int IdStore;
		}

		/// <summary>
		/// Sets the store on the session's current order and echoes back the requested id.
		/// </summary>
		protected override int Execute(SetStoreRequest input, IEcommerceSession ecommerceSession) {
			ecommerceSession.GetOrder().SetStore(input.IdStore, this);
			return input.IdStore;
		}
	}
}
