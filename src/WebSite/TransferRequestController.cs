using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Oblelor;

namespace WebSite
{
    public class TransferRequestController
    {
        IDatabase Database;

        public TransferRequestController(IDatabase db)
        {
            Database = db;
        }

        IDatabase GetDatabase()
        {
            return Database;
        }

        /// <summary>
        /// Retourne une chaine de caractère représentant la demande.
        /// </summary>
        public string ToString(TransferRequest request)
        {
            StringBuilder sb = new StringBuilder();
            var product = Product.Cache(request.IdProduct);
            sb.Append(product == null ? "#" + request.IdProduct.ToString() : product.TitleFull);
            sb.Append(" : ");
            // A request with no quantity is a free-text note, so the note is shown instead of the
            // transfer sentence.
            if (request.NbRequested != 0)
                sb.AppendFormat("{0} demande un transfert {1} à {2}. ", DatabaseInterface.GetStoreName(request.IdStoreTo), Util.DecimalToString(request.NbRequested, false), DatabaseInterface.GetStoreName(request.IdStoreFrom));
            else
                sb.Append(request.Note);
            if (request.NbTransfered != 0)
                sb.AppendFormat("; {0} transférer!", request.NbTransfered);
            if (request.NbReceived != 0)
                sb.AppendFormat("; {0} réceptionner", request.NbReceived);

            return sb.ToString();
        }

        /// <summary>
        /// Sauvegarde la demande de transfert.
        /// </summary>
        public void Save(TransferRequest transferRequest, SqlConnection cn = null, SqlTransaction trans = null)
        {
            if (cn == null) cn = Sql.GetConnection();

            SqlCommand cmd;

            // A new request is first inserted to obtain its identity, then its serialized data is
            // written with that id in the following update.
            if (transferRequest.Id == 0)
            {
                cmd = new SqlCommand("insert into transferRequests (IdProduct) values (@pIdProduct);select @@identity", cn);
                cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = transferRequest.IdProduct;
                cmd.Transaction = trans;
                // The id is set on the object before serialization so the stored data contains its
                // own id.
                transferRequest.Id = Sql.DbNullToInt(cmd.ExecuteScalar());
            }

            cmd = new SqlCommand("update transferRequests set data = @pData, idProduct = @pIdProduct where id = @pId", cn);
            cmd.Transaction = trans;
            cmd.Parameters.Add("@pId", SqlDbType.Int).Value = transferRequest.Id;
            cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = transferRequest.Serialized();
            cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = transferRequest.IdProduct;
            cmd.ExecuteNonQuery();

            // Sauvegarder le produit pour les qtés en transfert.
            SetQtyInTransfer(transferRequest, cn, trans);

            if (trans == null) cn.Close();

            // Diffuser la mise à jour.
            CommunicationServer.Current.Broadcast((IProtoBufSerializable)transferRequest);
        }

        /// <summary>
        /// Met à jour la quantité en transfert du produit.
        /// </summary>
        void SetQtyInTransfer(TransferRequest transferRequest, SqlConnection cn, SqlTransaction trans)
        {
            var product = Product.Cache(transferRequest.IdProduct);
            if (product == null) return;

            // The in-transfer quantity for the destination store is the sum of what every request
            // on this product still has to receive there.
            decimal qtyInTransfer = FindByProduct(transferRequest.IdProduct)
                .Where(t => t.IdStoreTo == transferRequest.IdStoreTo)
                .Sum(t => t.NbToReceived);

            var inv = product.GetInventoryForStore(transferRequest.IdStoreTo);
            // The product is saved only when the quantity actually changed.
            if (inv.QtyInTransfer == qtyInTransfer) return;
            inv.QtyInTransfer = qtyInTransfer;
            product.Save(cn, trans);
        }

        /// <summary>
        /// Efface la demande de transfert.
        /// </summary>
        public void Delete(TransferRequest request, SqlConnection cn = null, SqlTransaction trans = null)
        {
            // Signaler aux tablettes la suppression.
            Deleted<TransferRequest>.DeleteObject(request, GetDatabase());

            if (cn == null) cn = Sql.GetConnection();

            // Supprimer de la bd.
            SqlCommand cmd = new SqlCommand("delete from transferRequests where ID = @pId", cn);
            cmd.Parameters.Add("@pId", SqlDbType.Int).Value = request.Id;
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();

            // Sauvegarder le produit pour les qtés en transfert.
            SetQtyInTransfer(request, cn, trans);

            if (trans == null) cn.Close();
        }

        /// <summary>
        /// Retourne toutes les demandes de transfert.
        /// </summary>
        public static IEnumerable<TransferRequest> FindAll()
        {
            List<TransferRequest> list = new List<TransferRequest>();
            using (SqlConnection cn = Sql.GetConnection())
            {
                // Reads with nolock, so rows being written by another transaction may be read.
                SqlCommand cmd = new SqlCommand("select data from transferRequests (nolock)", cn);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(TransferRequest.Deserialize((byte[])reader[0]));
                }
            }
            return list;
        }

        public static List<TransferRequest> FindByProduct(int idProduct)
        {
            List<TransferRequest> list = new List<TransferRequest>();
            using (SqlConnection cn = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("select data from transferRequests (nolock) where idProduct = @pIdProduct", cn);
                cmd.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = idProduct;
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(TransferRequest.Deserialize((byte[])reader[0]));
                }
            }
            return list;
        }

        /// <summary>
        /// Supprime une demande de transfert.
        /// On se sert de cette fonction lors de l'annulation d'un item sur un inventaire volant
        /// Si il existe un transfert non complété, on le retourne au magasin d'origine en annulant le transfert
        /// </summary>
        /// <param name="transferRequest"></param>
        public void ReturnToOrigineAndDelete(TransferRequest transferRequest)
        {
            string emp = transferRequest.EmployeeDelete;
            var prod = Product.Cache(transferRequest.IdProduct);
            if (prod != null)
            {
                // Quantity sent but not yet received, for example 10 transferred and 4 received
                // gives 6 to return.
                decimal qtyToTransfer = transferRequest.NbTransfered - transferRequest.NbReceived;

                if (qtyToTransfer > 0)
                {
                    var t = new Transaction
                    {
                        Type = TransactionType.Transfer,
                        Notes = string.Format("Effacement du transfer #{0}. Retour au magasin d'origine", transferRequest.Id),
                        IdStore = transferRequest.IdStoreFrom,
                        IdStoreTransferTo = transferRequest.IdStoreTo,
                        Employee = emp,
                        Lines = new List<TransactionLine>()
                    };

                    TransactionLine tl = new TransactionLine();
                    tl.IdProduct = transferRequest.IdProduct;
                    // A negative quantity on a transfer from the origin store to the destination
                    // brings the outstanding goods back to the origin.
                    tl.Qty = -qtyToTransfer;
                    tl.Desc = "Retour au magasin d'origine " + prod.Title;
                    tl.ProductCode = prod.Code;

                    t.Lines.Add(tl);

                    t.Save();
                }
            }

            // The request is deleted even when the product is no longer found or nothing remains
            // to return.
            Delete(transferRequest);
        }


    }
}
