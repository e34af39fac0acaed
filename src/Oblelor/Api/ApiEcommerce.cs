namespace Oblelor.Api
{
	public abstract class ApiEcommerce<TRequest, TResponse> : ApiObjectWithSession<TRequest, TResponse>
	{
		protected IEcommerceSession EcommerceSession;

		protected abstract TResponse Execute(TRequest input, IEcommerceSession ecommerceSession);

		protected ApiEcommerce(string path) : base(path)
		{
		}

		/// <summary>
		/// Sealed so that every call builds a fresh EcommerceSession, replacing the one kept from
		/// any earlier call.
		/// </summary>
		public sealed override TResponse Process(TRequest input)
		{
			this.EcommerceSession = new EcommerceSession();
			return Execute(input, this.EcommerceSession);
		}
	}
}
