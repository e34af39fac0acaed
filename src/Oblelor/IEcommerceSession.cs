/*
 * Abstraction over a shop session: group ids, status, customer login and the current internet
 * order.
 */
using System.Collections.Generic;
using WebSite.Models;
using Pos.Shared;

namespace Oblelor
{
    public interface IEcommerceSession
    {
        HashSet<int> GetIdGroups();
        Status GetStatus();
        void Login(Customer customer);
        Pos.Shared.InternetOrder GetOrder();
    }
}
