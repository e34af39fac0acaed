using Oblelor;
using Oblelor.Models;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization;
using WebSite;
namespace Pos.Shared
{
    /// <summary>
    /// Stored as a protobuf blob in the messages table; the DataMember orders are the wire field
    /// numbers, so they must not change or be reused.
    /// </summary>
    [DataContract]
    public class MessageEmployee : Oblelor.BaseObj, IProtoBufSerializable
    {
        public new const string SqlTable = "messages";

        [DataMember(Order = 1)]
        public int Id { get; set; }
        [DataMember(Order = 2)]
        public DateTime Date { get; set; }
        [DataMember(Order = 3)]
        public int IdEmployeeFrom { get; set; }

        [DataMember(Order = 4)]
        public string Subject { get; set; }
        [DataMember(Order = 5)]
        public string Text { get; set; }

        [DataMember(Order = 6)]
        public HashSet<int> IdEmployeesTo { get; set; }

        [DataMember(Order = 7)]
        public HashSet<int> IdEmployeesConfirmed { get; set; }

        [DataMember(Order = 8)]
        public Guid Guid { get; set; }

        [DataMember(Order = 9)]
        public HashSet<int> IdEmployeesDeleted { get; set; }

        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Null confirmed set means nobody has read the message yet.
        /// </summary>
        public bool HasRead(int idEmployee)
        {
            return this.IdEmployeesConfirmed != null && this.IdEmployeesConfirmed.Contains(idEmployee);
        }

        public static MessageEmployee Deserialize(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            {
                return ProtoBuf.Serializer.Deserialize<MessageEmployee>(ms);
            }
        }

        public new ObjectType ObjType
        {
            get
            {
                return ObjectType.EmployeeMessage;
            }
        }

        /// <summary>
        /// A new message is inserted with a null blob first, so the identity Id can be stored
        /// inside the serialized data by the update that follows. The message is broadcast to live
        /// clients after it is saved.
        /// </summary>
        public void Save()
        {
            using (var conn = Sql.GetConnection())
            {
                if (this.Id == 0)
                {
                    // The date is set only on first save, in UTC.
                    this.Date = DateTime.UtcNow;
                    using (var cmd = new System.Data.SqlClient.SqlCommand("insert into messages (data) values (null); select @@identity", conn))
                    {
                        cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = base.Serialized();
                        // The insert serializes before Id is known, and its parameter is unused by
                        // the insert text; the update below writes the real blob.
                        this.Id = Util.ToInt(cmd.ExecuteScalar());
                    }
                }
                using (var cmd = new System.Data.SqlClient.SqlCommand("update messages set data = @pData where id = @pId", conn))
                {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = this.Id;
                    cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = base.Serialized();
                    cmd.ExecuteNonQuery();
                }
            }
            CommunicationServer.Current.Broadcast(this);
        }

        /// <summary>
        /// Results are newest first, which DeleteOld relies on to keep the most recent messages.
        /// </summary>
        public static IEnumerable<MessageEmployee> FindAll()
        {
            var ret = new List<MessageEmployee>();
            using (var conn = Sql.GetConnection())
            {
                var cmd = new System.Data.SqlClient.SqlCommand("select data from messages(nolock) order by id desc", conn);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        ret.Add(Deserialize((byte[])rd[0]));
                return ret;
            }
        }

        /// <summary>
        /// Returns null when no row has that id.
        /// </summary>
        public static MessageEmployee Select(int idMessage)
        {
            using (var conn = Sql.GetConnection())
            {
                var cmd = new System.Data.SqlClient.SqlCommand("select data from messages (nolock) where id = @pid", conn);
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = idMessage;
                using (var rd = cmd.ExecuteReader())
                    if (rd.Read())
                        return Deserialize((byte[])rd[0]);
                return null;
            }
        }

        /// <summary>
        /// Keeps a message while it is among the 500 newest sent by its author or among the 500
        /// newest received by any of its recipients; anything else is deleted. Authors and
        /// recipients who are no longer employees never protect a message.
        /// </summary>
        public static void DeleteOld()
        {
            const int maxMessagesPerUser = 500;
            HashSet<int> ids = new HashSet<int>(GlobalDb.DefaultNotNull.Employees.Find().Select(e => e.Id));
            Dictionary<int, int> countFrom = new Dictionary<int, int>();
            Dictionary<int, int> countTo = new Dictionary<int, int>();
            foreach (int id in ids)
            {
                countFrom[id] = 0;
                countTo[id] = 0;
            }
            int cpt = 0;
            foreach (MessageEmployee msg in FindAll())
            {
                bool f = false;
                bool t = false;
                if (ids.Contains(msg.IdEmployeeFrom))
                {
                    // The post-increment counts this message even when it is over the limit, so
                    // the 501st and later messages for that sender all fail the test.
                    if (countFrom[msg.IdEmployeeFrom]++ < maxMessagesPerUser)
                        f = true;
                }
                if (msg.IdEmployeesTo != null)
                {
                    foreach (int idEmployee in msg.IdEmployeesTo)
                    {
                        if (ids.Contains(idEmployee))
                            if (countTo[idEmployee]++ < maxMessagesPerUser)
                            {
                                t = true;
                                // Once one recipient keeps the message, later recipients are not
                                // counted for it, so their quota is not used by this message.
                                break;
                            }
                    }
                }
                if (!f && !t)
                {
                    msg.Delete();
                    cpt++;
                }
            }
            UserMessage.AddMessage(WebSite.MsgCategory.Info, "Message deleted : " + cpt);
        }

        public void Delete()
        {
            using (var conn = Sql.GetConnection())
            {
                var cmd = new System.Data.SqlClient.SqlCommand("delete from messages where id = @pId", conn);
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = this.Id;
                cmd.ExecuteNonQuery();
                // Also drops the object from the deleted-object tracking after the row is removed.
                Deleted<MessageEmployee>.DeleteObject(this);
            }
        }
    }
}
