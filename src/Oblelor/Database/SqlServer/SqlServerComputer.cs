using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Oblelor;
using Pos.Shared;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Registered till computers, identified by fingerprint first and by computer name as a
    /// fallback.
    /// </summary>
    public class SqlServerComputer : IDatabaseComputer
    {
        private const string SqlTable = "computers";
        private const string FingerPrintField = "FingerPrint";
        private const string ComputerNameField = "ComputerName";

        public void Upsert(Computer computer)
        {
            // Both identifiers are required because Get falls back from one to the other when
            // matching an existing row.
            if (string.IsNullOrWhiteSpace(computer.FingerPrint))
            {
                throw new ArgumentNullException(FingerPrintField);
            }
            if (string.IsNullOrWhiteSpace(computer.ComputerName))
            {
                throw new ArgumentNullException(ComputerNameField);
            }
            // The Pos text is derived from IdPos before matching so the insert and the update
            // store the same description.
            computer.Pos = PointOfSale.POSToString(PointOfSale.Select(computer.IdPos));
            // A computer whose fingerprint changed is still found by name, and its row gets the
            // new fingerprint instead of a duplicate insert.
            Computer found = this.Get(computer.FingerPrint, computer.ComputerName);
            if (found == null)
            {
                using (SqlConnection conn = WebSite.Sql.GetConnection())
                {
                    using (IDbCommand cm = Sql.CreateCommand(conn, "insert into computers \r\n(ComputerName, FingerPrint, LastIp, Pos, IdStore, IdPos, [Version]) \r\nvalues (@pComputerName, @pFingerPrint, @pLastIp, @pPos, @pIdStore, @pIdPos, @pVersion)"))
                    {
                        Sql.AddParameter(cm, "@pComputerName", computer.ComputerName);
                        Sql.AddParameter(cm, "@pFingerPrint", computer.FingerPrint);
                        Sql.AddParameter(cm, "@pLastIp", computer.LastIp);
                        Sql.AddParameter(cm, "@pPos", computer.Pos);
                        Sql.AddParameter(cm, "@pIdStore", computer.IdStore);
                        Sql.AddParameter(cm, "@pIdPos", computer.IdPos);
                        Sql.AddParameter(cm, "@pVersion", computer.Version);
                        cm.ExecuteNonQuery();
                    }
                }
            }
            else
            {
                found.FingerPrint = computer.FingerPrint;
                found.ComputerName = computer.ComputerName;
                found.LastIp = computer.LastIp;
                found.IdPos = computer.IdPos;
                found.IdStore = computer.IdStore;
                found.Pos = computer.Pos;
                found.Version = computer.Version;
                this.Update(found);
            }
        }

        /// <summary>
        /// Requires an Id read from the database; the where clause matches on Id, so only that
        /// row is updated.
        /// </summary>
        private void Update(Computer computer)
        {
            if (computer.Id == 0)
            {
                throw new OblelorException("Id is not set on Computer");
            }
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                using (IDbCommand cm = Sql.CreateCommand(conn, "update Computers set \r\nDateLastUpdate = getdate(), \r\nComputerName = @pComputerName, \r\nLastIP = @pIp, \r\nPOS = @pPOS, \r\nFingerPrint = @pFingerPrint,\r\nIdStore = @pIdStore,\r\nIdPos = @pIdPos,\r\n[Version] = @pVersion\r\nwhere Id = @pId"))
                {
                    Sql.AddParameter(cm, "@pId", computer.Id);
                    Sql.AddParameter(cm, "@pComputerName", computer.ComputerName);
                    Sql.AddParameter(cm, "@pIp", computer.LastIp);
                    // The Pos text is recomputed from IdPos here rather than taken from the
                    // object.
                    Sql.AddParameter(cm, "@pPOS", PointOfSale.POSToString(PointOfSale.Select(computer.IdPos)));
                    Sql.AddParameter(cm, "@pFingerPrint", computer.FingerPrint);
                    Sql.AddParameter(cm, "@pIdStore", computer.IdStore);
                    Sql.AddParameter(cm, "@pIdPos", computer.IdPos);
                    Sql.AddParameter(cm, "@pVersion", Sql.ToDbNull(computer.Version, int.MaxValue));
                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Throws on a blank fingerprint; an unknown fingerprint or a NULL Authorized column yields
        /// false.
        /// </summary>
        public bool IsAuthorized(string fingerPrint)
        {
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                throw new ArgumentNullException("fingerPrint");
            }
            bool result;
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // Only the first matching row counts if several share a fingerprint.
                using (IDbCommand cm = Sql.CreateCommand(conn, "select top 1 [Authorized] from computers where FingerPrint = @pFingerPrint"))
                {
                    Sql.AddParameter(cm, "@pFingerPrint", fingerPrint);
                    result = Sql.DbNullToBool(cm.ExecuteScalar());
                }
            }
            return result;
        }

        public Computer Get(string fingerPrint, string computerName)
        {
            // Fingerprint wins over name; the name lookup runs only when no fingerprint row
            // exists.
            return this.GetByFingerPrint(fingerPrint) ?? this.GetByComputerName(computerName);
        }

        public Computer GetByFingerPrint(string fingerPrint)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                using (IDbCommand cm = Sql.CreateCommand(conn, "select top 1 * from computers where FingerPrint = @pFingerPrint"))
                {
                    Sql.AddParameter(cm, "pFingerPrint", fingerPrint);
                    // The reader is not disposed here; it closes with the connection when the
                    // using block ends.
                    IDataReader dr = cm.ExecuteReader();
                    if (dr.Read())
                    {
                        return this.Hydrate(dr);
                    }
                }
            }
            return null;
        }

        public Computer GetByComputerName(string computerName)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                using (IDbCommand cm = Sql.CreateCommand(conn, "select top 1 * from computers where ComputerName = @pComputerName"))
                {
                    Sql.AddParameter(cm, "@pComputerName", computerName);
                    IDataReader dr = cm.ExecuteReader();
                    if (dr.Read())
                    {
                        return this.Hydrate(dr);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Column names must match the computers table; a NULL column maps to the helper's default
        /// value.
        /// </summary>
        private Computer Hydrate(IDataReader dr)
        {
            return new Computer(Sql.DbNullToString(dr[ComputerNameField]), Sql.DbNullToString(dr["LastIp"]))
            {
                Id = Sql.DbNullToInt(dr["Id"]),
                IsAuthorized = Sql.DbNullToBool(dr["Authorized"]),
                DateCreated = Sql.DbNullToDateTime(dr["DateCreated"]),
                Pos = Sql.DbNullToString(dr["Pos"]),
                DateLastUpdate = Sql.DbNullToDateTime(dr["DateLastUpdate"]),
                IdStore = Sql.DbNullToInt(dr["IdStore"]),
                IdPos = Sql.DbNullToInt(dr["IdPos"]),
                FingerPrint = Sql.DbNullToString(dr[FingerPrintField]),
                Version = Sql.DbNullToString(dr["Version"])
            };
        }

        public IEnumerable<Computer> Find()
        {
            List<Computer> ret = new List<Computer>();
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // Most recently updated computers come first.
                using (IDbCommand cm = Sql.CreateCommand(conn, "select * from computers order by DateLastUpdate desc"))
                {
                    using (IDataReader dr = cm.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            ret.Add(this.Hydrate(dr));
                        }
                    }
                }
            }
            return ret;
        }

        public void Delete(int id)
        {
            // The id is an int, so formatting it straight into the statement cannot inject text.
            Sql.ExectSql(string.Format("delete from {0} where id = {1}", "computers", id), null, 30);
        }
    }
}
