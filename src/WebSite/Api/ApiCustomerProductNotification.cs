using Oblelor;
using Oblelor.Api;
using System.Web;

namespace WebSite.Api
{
  public class ApiCustomerProductNotification : ApiEcommerce<ApiCustomerProductNotification.ProductNotificationRequest, bool>
  {
    public ApiCustomerProductNotification() : base("Api/Product-Notification")
    {

    }

    public class ProductNotificationRequest
    {
      public int IdProduct;
      public bool Set;

      public string Email;
    }

    protected override bool Execute(ProductNotificationRequest request, IEcommerceSession session)
    {
      // A logged-in customer is used as is. Otherwise the email finds an existing customer or
      // creates one with Newsletter set.
      var customer = SessionVariable.CurrentCustomer;
      if (customer == null)
      {
        // allow email to be set as an alternative to connect first
        customer = Db.Customers.GetByEmail(request.Email);
        if (customer == null)
        {
          // These checks apply only on the path that creates a customer.
          if (string.IsNullOrWhiteSpace(request.Email)) throw new OblelorException("Courriel manquant");
          if (!Pos.Shared.Util.IsEmailValid(request.Email)) throw new OblelorUnexpectedDataException("Courriel invalide");

          customer = new Pos.Shared.Customer();
          customer.Email = request.Email;
          customer.Newsletter = true;
          customer.Save();
        }
      }

      // A new customer is saved before this lookup, so an unknown IdProduct still leaves that
      // customer created.
      var product = Pos.Shared.Product.Cache(request.IdProduct);

      if (product == null)
      {
        throw new OblelorException($"Product #{request.IdProduct} not found");
      }

      ProductCustomerNotification.SetCustomerOnNotificationList(product, customer, request.Set);


      return true;
    }
  }

}
