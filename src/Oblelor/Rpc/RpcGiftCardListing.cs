using Oblelor.GiftCards;
using Pos.Shared;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Oblelor.Rpc
{
    /// <summary>
    /// Rebuilds each gift card's balance by replaying every row of the gift table. Only active
    /// cards are returned.
    /// </summary>
    public class RpcGiftCardListing : RpcBaseJson<GiftCardListingRequest, GiftCardListingResult>
    {
        public RpcGiftCardListing() : base(Permission.EjournalList)
        {
        }

        public override string HandlerPath => "rpc/GiftCardListing";

        public override GiftCardListingResult Process(GiftCardListingRequest input)
        {
            var result = new GiftCardListingResult();

            var cards = new Dictionary<string, GiftCardActive>();


            using (var cn = WebSite.Sql.GetConnection(null)) // no Timeout
            {
                // Rows come in id order, so the first row seen for a number supplies the creation
                // and validity dates, initial balance, customer and POS.
                using (var cmd = new SqlCommand("select * from gift (nolock) order by id", cn))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            var number = (string)dr["number"];
                            var amount = (decimal)dr["amount"];

                            if (!cards.TryGetValue(number, out var card))
                            {
                                card = new GiftCardActive
                                {
                                    DateCreated = WebSite.Sql.DbNullToDateTime(dr["date"]),
                                    DateFrom = WebSite.Sql.DbNullToDateTime(dr["validfrom"]),
                                    DateTo = WebSite.Sql.DbNullToDateTime(dr["validto"]),
                                    BalanceInit = amount,
                                    IdCustomer = WebSite.Sql.DbNullToInt(dr["userid"]),
                                    IdPos = WebSite.Sql.DbNullToInt(dr["IdPOS"]),
                                    Number = number
                                };

                                cards[number] = card;
                            }

                            // Each row is a movement, and the balance is their sum. Example: rows
                            // of 50, -20 and -10 give BalanceInit 50, Balance 20 and
                            // NbTransactions 3.
                            card.Balance += amount;

                            var idTransaction = WebSite.Sql.DbNullToInt(dr["idTransaction"]);
                            // Rows without a transaction id still count in NbTransactions.
                            if (idTransaction != 0)
                            {
                                card.IdTransactions.Add(idTransaction);
                            }
                            card.NbTransactions++;
                        }

                        result.Cards = cards.Values.Where(c => c.IsActive).ToList();

                        // Maps POS id to store id. A card whose POS is not found gets store 0.
                        var posLoad = Pos.Shared.PointOfSale.Find().ToDictionary(pos => pos.Id, pos => pos.IdStore);
                        foreach (var card in result.Cards)
                        {
                            card.IdStore = posLoad.GetValueOrDefault(card.IdPos);
                        }

                        return result;
                    }
                }
            }
        }
    }
}
