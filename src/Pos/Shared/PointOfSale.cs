using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using Oblelor;
using Oblelor.Models;
using ProtoBuf;
using WebSite;

namespace Pos.Shared
{
	/// <summary>
	/// Protobuf member numbers are the wire format; keep existing Order values unchanged when
	/// adding members.
	/// </summary>
	[DataContract]
	public class PointOfSale : BaseObj, IProtoBufSerializable, IStandardObject
	{
		[DataMember(Order = 1)]
		public int Id { get; set; }
		[DataMember(Order = 2)]
		public int IdStore { get; set; }
		[DataMember(Order = 3)]
		public string Name { get; set; }
	
		[DataMember(Order = 99)]
		public bool IsDeleted { get; set; }

		/// <summary>
		/// Reads a protobuf-net payload; the stream is not disposed here.
		/// </summary>
		public static PointOfSale Deserialize(byte [] data)
		{
			return Serializer.Deserialize <PointOfSale>(new System.IO.MemoryStream(data));
		}
		
		public ObjectType ObjType { get { return ObjectType.POS; }}

		public static string POSToString(PointOfSale pos)
		{
			if (pos == null)
			{
				return "Inconnu";
			}

			// With several stores the name is prefixed by the store name, e.g. "StoreA/Till 2".
			return !DatabaseInterface.IsMultipleStore ? pos.Name : DatabaseInterface.GetStoreName(pos.IdStore) + "/" + pos.Name;
		}
		
		public static List<PointOfSale> Find()
		{
			List<PointOfSale> res = new List<PointOfSale>();

			using (SqlConnection cnn = Sql.GetConnection())
			{
				SqlCommand cmd = new SqlCommand("select * from POS (nolock) order by IdStore, Name", cnn)
				{
					CommandType = System.Data.CommandType.Text
				};
				SqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					PointOfSale pos = new PointOfSale();
					pos.Hydrate(dr);
					res.Add(pos);
				}
				dr.Close();
			}
			return res;
		}
		
		public static List<PointOfSale> Find(int idStore)
		{
			List<PointOfSale> res = new List<PointOfSale>();

			using (SqlConnection cnn = Sql.GetConnection())
			{
				// idStore is an int, so formatting it into the SQL text can only produce digits.
				SqlCommand cmd = new SqlCommand(string.Format("select * from POS (nolock) where idStore = {0} order by Name", idStore), cnn)
				{
					CommandType = System.Data.CommandType.Text
				};
				SqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					PointOfSale pos = new PointOfSale();
					pos.Hydrate(dr);
					res.Add(pos);
				}
				dr.Close();
			}
			return res;
		}

		private void Hydrate(SqlDataReader dr)
		{
			// Column casts throw if ID, IdStore or Name is NULL in the row.
			Id= (int)dr["ID"];
			IdStore = (int)dr["IdStore"];
			Name= (string)dr["Name"];
		}
		
		public void Save()
		{
			using (SqlConnection cnn = Sql.GetConnection())
			{
				// @@identity returns the last identity in the session, including one produced by a
				// trigger.
				SqlCommand cmd = new SqlCommand("insert into pos (name, idstore) values (@pName, @pIdStore); select @@identity", cnn);
				cmd.Parameters.Add("@pName", System.Data.SqlDbType.VarChar).Value = Name;
				cmd.Parameters.Add("@pIdStore", System.Data.SqlDbType.Int).Value = IdStore;
				Id = Sql.DbNullToInt(cmd.ExecuteScalar());
			}
		}
		
		/// <summary>
		/// Found rows are cached for one minute in absolute time, so edits to a POS can take that
		/// long to show up.
		/// </summary>
		public static PointOfSale Select(int idPos)
		{
			string cacheKey = "POS_Cache" + idPos.ToString();

			PointOfSale w = System.Web.HttpRuntime.Cache[cacheKey] as PointOfSale;
			
			// Missing ids are never cached, so each lookup for an unknown id hits the database
			// again.
			if (w == null)
			{
				using (SqlConnection cnn = Sql.GetConnection())
				{
					SqlCommand cmd = new SqlCommand("select * from POS (nolock) where id = @pID", cnn) { CommandType = System.Data.CommandType.Text };
					cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = idPos;
					SqlDataReader dr = cmd.ExecuteReader();
					if (dr.Read())
					{
						w = new PointOfSale();
						w.Hydrate(dr);
					
						System.Web.HttpRuntime.Cache.Insert(cacheKey, w, null, System.DateTime.UtcNow.AddMinutes(1), 
							System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
					}
					else
					{
						// Returning here leaves the reader open; disposing the connection closes
						// it.
						return null;
					}
					dr.Close();
				}
			}

			return w;
		}
		
		/// <summary>
		/// Get-or-create: an unknown name inserts a new POS, so this never returns null. Two
		/// concurrent callers with the same new name can both insert.
		/// </summary>
		public static PointOfSale Select(string name, int idStore = 0)
		{
			// Zero means the configured default store.
			if (idStore == 0)
			{
				idStore = Settings.Current.IdStoreDefault;
			}

			using (SqlConnection cnn = Sql.GetConnection())
			{
				SqlCommand cmd = new SqlCommand("select * from POS (nolock) where idStore = @pIdStore and name = @pName", cnn) { CommandType = System.Data.CommandType.Text };
				cmd.Parameters.Add("@pIdStore", System.Data.SqlDbType.Int).Value = idStore;
				cmd.Parameters.Add("@pName", System.Data.SqlDbType.VarChar).Value = name;
				SqlDataReader dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					PointOfSale pos = new PointOfSale();
					pos.Hydrate(dr);
					return pos;
				}

				PointOfSale newPos = new PointOfSale
				{
					IdStore = idStore,
					Name = name
				};
				newPos.Save();
				return newPos;
			}
		}
		public override string ToString()
		{
			return $"POS {Name}";
		}
	}
}
