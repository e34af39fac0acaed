using Pos.Shared;

namespace Oblelor.Modules
{
    /// <summary>
    /// Keeps the customer's stored credit in line with the credit balance each time the customer is
    /// upserted.
    /// </summary>
    public class ModuleCustomerCreditProperty : IOblelorModule
    {
        public ModuleCustomerCreditProperty(IDatabase db)
        {
            db.Customers.OnUpserting += Customers_OnUpserting;
        }

        private void Customers_OnUpserting(Customer currentElement)
        {
            // Runs before every upsert, so the balance is recomputed on each save.
            currentElement.Credit = Credit.GetBalanceOfCustomer(currentElement.Id);
        }

        public void Dispose()
        {
        }

        public void Register()
        {
        }
    }
}
