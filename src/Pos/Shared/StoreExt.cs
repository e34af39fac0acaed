/*
 * Extension methods on Oblelor.Store that consult Settings.Current: whether a store is shown for
 * an order, and which admin or supplier-order email applies, with a null store value falling back
 * to the global one.
 */
using Oblelor;

namespace Pos.Shared
{
    public static class StoreExt
    {
        public static bool IsVisibleTo(this Oblelor.Store store, InternetOrder order)
        {
            if (!store.Enable) return false;
            if (!Settings.Current.PickStoreEnable) return true;
            if (order == null) return true; 
            if (order.IdStore == 0) return true; // User did not chosen a store. Or maybe store will be chosen depending on shipping address.
            // With store picking on and a store chosen, other stores show only when
            // PickStoreShowProductOtherStore is set.
            return Settings.Current.PickStoreShowProductOtherStore || store.Id == order.IdStore;
        }

        public static string GetEmailAdmin(this Oblelor.Store store)
        {
            return store.EmailAdmin ?? Settings.Current.EmailAdmin;
        }

        public static string GetEmailSupplierOrder(this Oblelor.Store store)
        {
            return store.EmailSupplierOrder ?? Settings.Current.EmailSupplierOrder;
        }
    }
}
