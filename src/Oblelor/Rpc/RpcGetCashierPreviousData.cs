using Pos.Shared;
using System.Data.SqlClient;
using System.Linq;

namespace Oblelor.Rpc
{
    public class RpcGetCashierPreviousData : RpcBaseJson<CashierCountsForPosRequest, CashierCountStatus>
    {
        public RpcGetCashierPreviousData() : base(Permission.PointOfSale)
        {

        }
        public override string HandlerPath => "/rpc/cashier-count";

        public override CashierCountStatus Process(CashierCountsForPosRequest request)
        {
            var result = new CashierCountStatus();
            result.LastCashierCount = CashierCounts.FindLastCash(request.IdStore, request.CashierName);
            var lastOtherPayment = CashierCounts.FindLastOtherPayment(request.IdStore, request.CashierName);
            if (lastOtherPayment != null)
            {
                result.LastOtherPaymentReconcile = lastOtherPayment.Date;
            }

            // Transactions start from the earlier of the last cash count and the last
            // other-payment reconcile, so both periods are covered. When no date results,
            // Transactions stays unset.
            var dateStart = UtilDate.Min(result.LastCashierCount?.Date, lastOtherPayment?.Date);
            if (dateStart.HasValue)
            {
                result.Transactions = Transaction.FindSinceDate(dateStart.Value, TransactionType.Sales | TransactionType.PettyCash, request.IdStore);
                // A blank cashier name keeps every transaction of the store.
                if (!string.IsNullOrWhiteSpace(request.CashierName))
                {
                    result.Transactions = result.Transactions.Where(tr => tr.CashierName == request.CashierName).ToList();
                }
            }

            return result;
        }
    }
}
