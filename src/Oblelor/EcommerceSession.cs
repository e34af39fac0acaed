/*
 * Exposes the website's session state through the e-commerce session interface by delegating to
 * its session variables.
 */
using System.Collections.Generic;
using Pos.Shared;
using WebSite.Models;

namespace Oblelor
{
    public class EcommerceSession : IEcommerceSession
    {
        public HashSet<int> GetIdGroups()
        {
            return WebSite.SessionVariable.CurrentOrder.GetIdGroups();
        }

        public Status GetStatus()
        {
            // Status is always built as true, without inspecting the session.
            return new Status(true);
        }

        public void Login(Pos.Shared.Customer customer)
        {
            WebSite.SessionVariable.Login(customer);
        }

        public InternetOrder GetOrder()
            =>WebSite.SessionVariable.CurrentOrder;
    }
}
