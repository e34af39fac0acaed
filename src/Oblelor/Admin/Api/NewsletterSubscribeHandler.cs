using System.Web;
using Oblelor.Api;
using Pos.Shared;
using WebSite;
using System.IO;

namespace Oblelor.Admin.Api
{
    public class NewsletterSubscribeHandler : ApiObjectWithSession<NewsletterSubscribeHandler.SubscribeRequest, NewsletterSubscribeHandler.EmailSubscription>
    {

        public NewsletterSubscribeHandler()
            : base("api/newsletter")
        {
        }
        public override EmailSubscription Process(SubscribeRequest input)
        {
            string email = input.Email;
            EmailSubscription result = new EmailSubscription
            {
                Email = email,
            };

            // Locking on the handler path makes every request to this handler in the process wait
            // in turn. The lookup and save of one email then cannot run twice at once.
            lock (HandlerPath) //Lock access to avoid double entry
            {
                // An invalid email is rejected before any database access.
                if (!Util.IsEmailValid(email))
                {
                    result.Error = true;
                    result.Msg = string.Format(Translation.GetText("EmailInvalid"), email);
                    return result;
                }

                // An unknown email gets a new customer with only the email set; Subscribe saves
                // it.
                Customer c = Db.Customers.GetByEmail(email) ?? new Customer { Email = email};
                result.Added = Subscribe(c, input.Name);
                if (result.Added)
                {
                    result.Msg = string.Format(Translation.GetText("NewsletterSubscribeSuccess"), email);
                    // One date and email line is appended only for a new subscription.
                    File.AppendAllText(MapPath("/App_Data/newsletterinscriptions.csv"), System.DateTime.UtcNow.ToShortDateString() + ", " + c.Email + "\n");
                    Communication communication = Communication.Select(CommunicationType.NewCustomerSubscribeNewsletter);
                    if (communication.Enable)
                        communication.SendAsyc(c,null);
                }
                else
                    result.Msg = Translation.GetText("NewsletterAlreadySubscribe");
            }
            return result;
        }

        private bool Subscribe(Customer customer, string name)
        {
            // Only an existing customer already subscribed is refused. A new customer is always
            // saved as subscribed.
            if (customer.Id != 0 && customer.Newsletter == true)
                return false;
            customer.Newsletter = true;
            // The name only fills a blank name and never overwrites an existing one.
            if (name != null && string.IsNullOrWhiteSpace(customer.Name))
                customer.Name = name;
            customer.Save();
            return true;
        }

        public class SubscribeRequest
        {
            public string Email;
            public string Name;
        }

        public class EmailSubscription
        {
            public bool Error;
            public string Email;
            public bool Added;
            public string Msg;
        }
    }
}
