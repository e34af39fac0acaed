using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblelor;
using Pos;
using Pos.Shared;
using Pos.Shared.Rpc;
using WebSite.Rpc;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebSite
{
    /// <summary>
    /// A till connected to the websocket "/". Every message, both ways, is a binary frame holding
    /// one Pos.Shared.Update (protobuf): the server pushes the changed objects in it, and a till
    /// sends a request as an Update whose ObjectType names the request, Data holds the request
    /// serialized and IdRequest is the till's own number. Each request gets one answer: an Update
    /// with the same ObjectType and IdRequest, the answer (if any) in Data and Error set when it
    /// failed.
    /// A till first sends an Identification (which computer it is) and an Authentication (the till
    /// password of an employee allowed on the point of sale); only then does it receive the
    /// broadcasts and may it send other requests.
    /// </summary>
    public class ConnectionData : WebSocketBehavior
    {
        /// <summary>
        /// Only tills that passed Authenticate are added, and OnClose removes them. Every access
        /// locks the list itself.
        /// </summary>
        static readonly List<ConnectionData> _clientConnected = new List<ConnectionData>();

        /// <summary>
        /// The authenticated tills. Lock it while enumerating.
        /// </summary>
        public static IEnumerable<ConnectionData> ClientConnected => _clientConnected;

        /// <summary>
        /// Replaced by every PosIdentification request, including after authentication.
        /// </summary>
        public Identification Identification { get; private set; }
        public Employee Employee { get; private set; }
        /// <summary>
        /// Only Authenticate sets Employee. Nothing on this connection clears it.
        /// </summary>
        public bool IsAuthenticated => Employee != null;
        public DateTime DateConnected { get; private set; }

        /// <summary>
        /// Resolved again on every access.
        /// </summary>
        IDatabase Db => GlobalDb.DefaultNotNull;

        static void Log(string msg)
        {
            LogFile.Log("websocket", msg, true, true, false);
        }

        public override string ToString()
        {
            // Shows "?" until the till has identified itself.
            return $"{Identification?.ComputerMachineName ?? "?"} ({ID}) {Employee?.Username}";
        }

        protected override void OnOpen()
        {
            DateConnected = DateTime.UtcNow;
            Log("Open " + ID + " " + Context?.UserEndPoint);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // Removes the till first, so broadcasts stop before the close is logged. Removing a
            // till that never authenticated changes nothing.
            Remove();
            Log("Close " + this + " " + e.Code + " " + e.Reason);
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            Log("Error " + this + " " + e.Message);
        }

        void Remove()
        {
            lock (_clientConnected)
            {
                _clientConnected.Remove(this);
            }
        }

        /// <summary>
        /// Sends an already serialized Update to this till.
        /// </summary>
        public void SendToSession(byte[] updateBinary)
        {
            // Frames to a till whose socket is no longer open are dropped without an error.
            if (State != WebSocketState.Open) return;
            Send(updateBinary);
        }

        void SendUpdate(Update update)
        {
            // This timestamp is shared by all tills on the CommunicationServer, not kept per
            // connection.
            CommunicationServer.Current.DateLastMessageSent = DateTime.UtcNow;
            SendToSession(update.Serialized());
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Set before any check, so text frames and undecodable frames also count as received.
            CommunicationServer.Current.DateLastMessageReceived = DateTime.UtcNow;

            if (!e.IsBinary)
            {
                // Text frames get no answer.
                return;
            }

            Update request;
            try
            {
                request = Update.Deserialize(e.RawData);
            }
            catch (Exception ex)
            {
                // An undecodable frame gets no answer, because there is no IdRequest to answer to.
                Log("Invalid message from " + this + ": " + ex.Message);
                return;
            }

            // The answer copies ObjectType and IdRequest so the till can match it to its request.
            var answer = new Update
            {
                ObjectType = request.ObjectType,
                IdRequest = request.IdRequest
            };

            try
            {
                // Any exception becomes answer.Error, so a well-formed request always gets exactly
                // one answer.
                Process(request, answer);
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("websocket request " + request.ObjectType + " from " + this, ex);
                answer.Error = ex.Message;
            }

            SendUpdate(answer);
        }

        T Read<T>(Update request)
        {
            // Null Data is read as an empty stream, so a request without a body yields a message
            // with default values.
            return ProtoBuf.Serializer.Deserialize<T>(new MemoryStream(request.Data ?? new byte[0]));
        }

        void Process(Update request, Update answer)
        {
            // These two are allowed before authentication. They return instead of breaking, so
            // they skip the check below.
            switch (request.ObjectType)
            {
                case ObjectType.PosIdentification:
                    Identification = Read<Identification>(request);
                    Log("Identification " + this + " version " + Identification.Version + " user " + Identification.ComputerUsername + " hash " + Identification.ComputerHash);
                    return;

                case ObjectType.PosAuthentication:
                    Authenticate(Read<Authentication>(request), answer);
                    return;
            }

            // Every other request needs a successful Authenticate on this connection.
            if (!IsAuthenticated)
            {
                throw new OblelorErrorException("NotAuthenticated", "Please authenticate");
            }

            switch (request.ObjectType)
            {
                case ObjectType.UpdateTableRequest:
                    Sync(Read<SyncRequest>(request), answer);
                    break;

                case ObjectType.Credit:
                {
                    var credit = Read<Credit>(request);
                    // A blank employee name is filled with the authenticated employee.
                    if (string.IsNullOrWhiteSpace(credit.Employee))
                        credit.Employee = Employee.Username;
                    credit.Save();
                    answer.ObjectId = credit.IdCustomer;
                    break;
                }

                case ObjectType.EmployeeMessageRead:
                {
                    var read = Read<EmployeeMessageRead>(request);
                    var message = MessageEmployee.Select(read.IdMessage) ?? throw new OblelorException("Message not found #" + read.IdMessage);
                    // A HashSet, so the same employee confirming twice is recorded once.
                    // IdEmployee comes from the request, not from the authenticated employee.
                    if (message.IdEmployeesConfirmed == null)
                        message.IdEmployeesConfirmed = new HashSet<int>();
                    message.IdEmployeesConfirmed.Add(read.IdEmployee);
                    message.Save();
                    answer.ObjectId = message.Id;
                    break;
                }

                case ObjectType.EmployeeMessageDelete:
                {
                    var delete = Read<EmployeeMessageDelete>(request);
                    var message = MessageEmployee.Select(delete.IdMessage) ?? throw new OblelorException("Message not found #" + delete.IdMessage);
                    if (message.IdEmployeesDeleted == null)
                        message.IdEmployeesDeleted = new HashSet<int>();
                    message.IdEmployeesDeleted.Add(delete.IdEmployee);
                    message.Save();
                    answer.ObjectId = message.Id;
                    break;
                }

                case ObjectType.MessageOrNoteAdd:
                {
                    var add = Read<MessageOrNoteAdd>(request);
                    var order = LoadInternetOrder(add.IdInternetOrder);
                    var note = new MessageOrNote
                    {
                        Text = add.Text,
                        Employee = add.Employee,
                        IsVisibleToCustomer = add.IsVisibleToCustomer,
                        SendEmail = add.SendEmail
                    };
                    order.AddNote(note);
                    // The note is saved before the e-mail is sent. If the e-mail throws, the note
                    // stays saved but the answer carries the error.
                    order.Save("Note added by " + add.Employee, false, true, null, null);
                    if (add.SendEmail)
                        order.SendEmailToCustomer(note);
                    answer.ObjectId = order.Id;
                    break;
                }

                case ObjectType.MessageOrNoteUpdate:
                {
                    var update = Read<MessageOrNoteUpdate>(request);
                    var order = LoadInternetOrder(update.IdInternetOrder);
                    // The first note with that Tag is updated. A missing order or note throws
                    // before anything changes.
                    var note = order.MessagesOrNotes?.FirstOrDefault(n => n.Tag == update.Tag) ?? throw new OblelorException("Note not found " + update.Tag);
                    note.Text = update.Text;
                    note.IsVisibleToCustomer = update.IsVisibleToCustomer;
                    order.Save("Note updated by " + Employee.Username, false, true, null, null);
                    answer.ObjectId = order.Id;
                    break;
                }

                case ObjectType.MessageOrNoteDelete:
                {
                    var delete = Read<MessageOrNoteDelete>(request);
                    var order = LoadInternetOrder(delete.IdInternetOrder);
                    // Removes every note with that Tag. Nothing matching still saves the order
                    // without an error.
                    order.MessagesOrNotes?.RemoveAll(n => n.Tag == delete.Tag);
                    order.Save("Note deleted by " + (delete.Employee ?? Employee.Username), false, true, null, null);
                    answer.ObjectId = order.Id;
                    break;
                }

                case ObjectType.EmployeeAssignation:
                {
                    var assignation = Read<EmployeeAssignation>(request);
                    // Matching on both the line id and the order id means a line from another
                    // order is not changed.
                    Execute("update orderline set Employee = @pEmployee where id = @pId and idOrder = @pIdOrder",
                        new Dictionary<string, object>
                        {
                            ["@pEmployee"] = Sql.ToString(assignation.Employee, 50),
                            ["@pId"] = assignation.IdOrderLne,
                            ["@pIdOrder"] = assignation.IdOrder
                        });
                    answer.ObjectId = assignation.IdOrder;
                    // Broadcast after the update, so the tills receive the new assignment.
                    BroadcastTransaction(assignation.IdOrder);
                    break;
                }

                case ObjectType.ProductSetQtyToOrder:
                {
                    var set = Read<ProductSetQtyToOrder>(request);
                    // Null lists are treated as empty.
                    foreach (var data in set.List ?? new List<PsqtoIdProductData>())
                    {
                        var product = Product.Cache(data.IdProduct);
                        // Unknown products are skipped without an error, but are still counted in
                        // the answer.
                        if (product == null) continue;
                        foreach (var storeQty in data.StoresAndQty ?? new List<PsqtoStoreQty>())
                        {
                            product.GetInventoryForStore(storeQty.IdStore).NbOrderSuggestion = storeQty.QtyToOrder;
                        }
                        // One save per product, after all its stores are set.
                        product.Save(null, null);
                    }
                    answer.ObjectId = set.List?.Count ?? 0;
                    break;
                }

                case ObjectType.ShipSticker:
                {
                    var sticker = Read<ShipSticker>(request);
                    foreach (var idTransaction in sticker.TransactionIds ?? new List<int>())
                    {
                        // Stores the inverse of HasBeenPrinted. Each id is its own statement and
                        // connection, so an error stops the loop with the earlier ids already
                        // updated.
                        Execute("update [order] set ShipSticker = @pShipSticker where id = @pId",
                            new Dictionary<string, object> { ["@pShipSticker"] = !sticker.HasBeenPrinted, ["@pId"] = idTransaction });
                        BroadcastTransaction(idTransaction);
                    }
                    // The number of ids requested, not the number of rows updated.
                    answer.ObjectId = sticker.TransactionIds?.Count ?? 0;
                    break;
                }

                case ObjectType.SalesSummaryRequest:
                    answer.SetResult(SalesSummary.Get(Read<SalesSummaryRequest>(request)));
                    break;

                case ObjectType.RpcMessage_AttributeValueMerge:
                {
                    var merge = Read<AttributeValueMerge>(request);
                    merge.Process(Db);
                    answer.ObjectId = merge.IdAttribute;
                    break;
                }

                case ObjectType.RpcMessage_AttributeValueMove:
                {
                    var move = Read<AttributeValueMove>(request);
                    move.Process(Db);
                    answer.ObjectId = move.IdAttributeDestination;
                    break;
                }

                case ObjectType.RpcMessage_Reservation_SetCategorization:
                {
                    var set = Read<ReservationSetCategorization>(request);
                    // IdReservation is loaded as an internet order.
                    var order = LoadInternetOrder(set.IdReservation);
                    order.Categorization = set.Categorization;
                    order.Save("Categorization set by " + Employee.Username, false, true, null, null);
                    answer.ObjectId = order.Id;
                    break;
                }

                case ObjectType.RpcMessage_Reservation_SetEmplacement:
                {
                    var set = Read<ReservationSetEmplacement>(request);
                    var order = LoadInternetOrder(set.IdReservation);
                    order.Emplacement = set.Emplacement;
                    order.Save("Emplacement set by " + Employee.Username, false, true, null, null);
                    answer.ObjectId = order.Id;
                    break;
                }

                case ObjectType.RpcMessage_TransactionChangeStore:
                {
                    var change = Read<TransactionChangeStore>(request);
                    // Field names such as IdTranscation are used as they stand.
                    var transaction = LoadTransaction(change.IdTranscation);
                    transaction.ChangeStoreTo(change.IdStore);
                    answer.ObjectId = transaction.Id;
                    BroadcastTransaction(transaction.Id);
                    break;
                }

                case ObjectType.RpcMessage_TransactionCustomer:
                {
                    var change = Read<TransactionCustomer>(request);
                    // Loaded first so a missing transaction fails before any update.
                    var transaction = LoadTransaction(change.IdTransaction);
                    Execute("update [order] set IdCustomer = @pIdCustomer where id = @pId",
                        new Dictionary<string, object> { ["@pIdCustomer"] = change.IdCustomer == 0 ? (object)DBNull.Value : change.IdCustomer, ["@pId"] = transaction.Id });
                    answer.ObjectId = transaction.Id;
                    BroadcastTransaction(transaction.Id);
                    break;
                }

                case ObjectType.RpcMessage_TransactionEmployee:
                {
                    var change = Read<TransactionEmployee>(request);
                    var transaction = LoadTransaction(change.IdTransaction);
                    Execute("update [order] set Employee = @pEmployee where id = @pId",
                        new Dictionary<string, object> { ["@pEmployee"] = Sql.ToString(change.Employee, 250), ["@pId"] = transaction.Id });
                    answer.ObjectId = transaction.Id;
                    BroadcastTransaction(transaction.Id);
                    break;
                }

                case ObjectType.ProductMerge:
                {
                    var merge = Read<ProductMerge>(request);
                    // Both products are loaded before merging, so nothing changes when either one
                    // is missing.
                    var keep = Product.Cache(merge.IdProductMergedTo) ?? throw new OblelorException("Product not found #" + merge.IdProductMergedTo);
                    var delete = Product.Cache(merge.IdProductGetDeleted) ?? throw new OblelorException("Product not found #" + merge.IdProductGetDeleted);
                    keep.MergeWith(delete);
                    answer.ObjectId = keep.Id;
                    break;
                }

                default:
                    // An unknown request becomes an error answer, not a dropped frame.
                    throw new OblelorException("Unknown request " + request.ObjectType);
            }
        }

        /// <summary>
        /// The till password of an enabled employee allowed on the point of sale.
        /// </summary>
        void Authenticate(Authentication authentication, Update answer)
        {
            // The password is trimmed. An empty password never matches any employee.
            var password = authentication.Password?.Trim();
            var employee = string.IsNullOrEmpty(password)
                ? null
                : Db.Employees.Find().FirstOrDefault(emp => !emp.Disabled && emp.HasPassword(password));

            // A failure throws, so the till receives AuthenticationFailed in the answer's Error.
            if (employee == null || !employee.HasPermission(Permission.PointOfSale))
            {
                Log("Authentication failed " + this);
                throw new OblelorErrorException("AuthenticationFailed", "Authentication failed");
            }

            Employee = employee;
            lock (_clientConnected)
            {
                // Checked so that authenticating again does not add the till twice.
                if (!_clientConnected.Contains(this))
                    _clientConnected.Add(this);
            }
            Log("Authenticated " + this);

            answer.ObjectId = employee.Id;
            // The latest sequential id, which the till can use as its starting point for Sync.
            answer.SequentialId = UpdateController.FindLastSequentialId();
        }

        /// <summary>
        /// Sends the till, one Update each, the updates it missed (with the object when it still
        /// exists). When they can't all be replayed, the answer is an UpdateMarker with the last
        /// sequential id: the till has to load everything again. The answer's SequentialId is the
        /// last one sent and ObjectId their number.
        /// </summary>
        void Sync(SyncRequest sync, Update answer)
        {
            Log($"Sync {this} from {sync.RequestFrom} to {sync.RequestTo} {sync.Reason}");

            var updates = UpdateController.FindSince(sync.RequestFrom, sync.RequestTo, out var needFullUpdate);
            // A null result is handled like a required full reload.
            if (needFullUpdate || updates == null)
            {
                // The answer is retyped, and IdRequest is kept so the till can still match it.
                answer.ObjectType = ObjectType.UpdateMarker;
                answer.SequentialId = UpdateController.FindLastSequentialId();
                return;
            }

            // Starts at RequestFrom, so an empty range answers with RequestFrom and a count of 0.
            long last = sync.RequestFrom;
            foreach (var update in updates)
            {
                try
                {
                    // If the object cannot be loaded, the error is logged and the update is still
                    // sent without its object, so the till still advances.
                    update.SetResult(LoadObject(update.ObjectType, update.ObjectId));
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log($"Sync: cannot load {update.ObjectType} #{update.ObjectId}", ex);
                }
                // Each update goes out before the final answer, on the same connection.
                SendUpdate(update);
                last = update.SequentialId;
            }

            answer.ObjectId = updates.Count;
            answer.SequentialId = last;
        }

        /// <summary>
        /// The current state of an object named by an update; null when deleted or of a kind the
        /// till reloads itself.
        /// </summary>
        object LoadObject(ObjectType type, int id)
        {
            // Id 0 never names an object.
            if (id == 0) return null;
            switch (type)
            {
                // Products come from the product cache. The other kinds are read from their stores
                // or tables.
                case ObjectType.Product: return Product.Cache(id);
                case ObjectType.Client: return Db.Customers.Get(id);
                case ObjectType.Employee: return Db.Employees.Get(id);
                case ObjectType.Store: return Db.Stores.Get(id);
                case ObjectType.Category: return Db.Categories.Get(id);
                case ObjectType.Attribut: return Db.Attributs.Get(id);
                case ObjectType.EmployeeMessage: return MessageEmployee.Select(id);
                case ObjectType.Transaction: return Transaction.Select(id);
                case ObjectType.Reservation: return InternetOrder.Select(id);
                case ObjectType.ProductFamily: return ProductFamily.Select(id);
                case ObjectType.Tax: return Tax.Select(id);
                case ObjectType.POS: return PointOfSale.Select(id);
                // Other kinds return null, and the till reloads them itself.
                default: return null;
            }
        }

        static void Execute(string query, Dictionary<string, object> parameters)
        {
            // Each call opens and disposes its own connection, without a transaction shared across
            // calls.
            using (var cn = Sql.GetConnection())
            using (var cmd = Sql.CreateCommand(cn, query))
            {
                foreach (var parameter in parameters)
                    Sql.AddParameter(cmd, parameter.Key, parameter.Value);
                cmd.ExecuteNonQuery();
            }
        }

        static InternetOrder LoadInternetOrder(int id)
        {
            return InternetOrder.Select(id) ?? throw new OblelorException("Internet order not found #" + id);
        }

        static Transaction LoadTransaction(int id)
        {
            var transaction = Transaction.Select(id);
            // A transaction with Id 0 is also treated as not found.
            if (transaction == null || transaction.Id == 0)
                throw new OblelorException("Transaction not found #" + id);
            return transaction;
        }

        /// <summary>
        /// Sends every till the transaction as it is now (recorded in the updates table).
        /// </summary>
        static void BroadcastTransaction(int id)
        {
            // Reselected so the broadcast carries the state after the change. A missing
            // transaction is skipped without an error.
            var transaction = Transaction.Select(id);
            if (transaction != null && transaction.Id != 0)
                CommunicationServer.Current.Broadcast(transaction);
        }
    }
}
