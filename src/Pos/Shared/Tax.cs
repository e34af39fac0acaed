using Oblelor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using WebSite;
using static WebSite.Sql;

namespace Pos.Shared
{
    [DataContract]
    public class Tax : BaseObj, IProtoBufSerializable
    {
        public const string SqlTableName = "tax";
        /// <summary>
        /// Unused: the cache key is the literal "SqlTableName" in the members below, not this
        /// constant.
        /// </summary>
        private const string TaxesTag = "SqlTableName";

        [DataMember(Order = 1)]
        public int Id { get; set; }
        [DataMember(Order = 2)]
        public char TaxCode { get; set; }
        [DataMember(Order = 3)]
        public string TaxName { get; set; }
        /// <summary>
        /// Taxe fédérale ou harmonisée, en pourcentage
        /// </summary>
        [DataMember(Order = 4)]
        public decimal Tax1 { get; set; }
        /// <summary>
        /// Taxe provinciale, en pourcentage
        /// </summary>
        [DataMember(Order = 5)]
        public decimal Tax2 { get; set; }

        [DataMember(Order = 10)]
        public string Print { get; set; }

        [DataMember(Order = 6)]
        public string Match { get; set; }

        [DataMember(Order = 7)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Parsed once and kept; changing Match later does not refresh it.
        /// </summary>
        HashSet<string> _matches;
        public HashSet<string> Matches
        {
            get
            {
                if (this._matches != null)
                    return this._matches;
                if (this.Match == null)
                    return null;
                // Splits on both comma and space and compares case-insensitively, so "AB,NU" and
                // "ab nu" give the same set.
                this._matches = new HashSet<string>(this.Match.Split(", ".ToArray(), StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                return this._matches;
            }
        }

        public const char TaxFederalOnly = 'F';

        /// <summary>
        /// Returns the first tax listing the province, else the default code; blank input also
        /// gives the default.
        /// </summary>
        public static char GetTaxCodeForProvince(string province)
        {
            if (string.IsNullOrWhiteSpace(province))
                return Transaction.DefautTax;
            foreach (var tax in DatabaseInterface.GetTaxes().Where(tax => tax.Matches != null))
            {
                if (tax.Matches.Contains(province))
                    return tax.TaxCode;
            }

            return Transaction.DefautTax;
        }

        public static Tax Deserialize(byte[] data)
        {
            return ProtoBuf.Serializer.Deserialize<Tax>(new MemoryStream(data));
        }

        public ObjectType ObjType => ObjectType.Tax;

        public decimal Tax1For(decimal amount)
        {
            if (this.Tax1 == 0)
                return 0;
            // Rates are percentages: 100.00 at 9.975 gives 9.975, rounded to 9.98.
            return RoundForTax(amount * this.Tax1 * 0.01m);
        }
        public decimal Tax2For(decimal amount)
        {
            if (this.Tax2 == 0)
                return 0;
            return RoundForTax(amount * this.Tax2 * 0.01m);
        }
        public static decimal RoundForTax(decimal input)
        {
            // Math.Round uses banker's rounding: 0.125 becomes 0.12.
            return Math.Round(input, 2);
        }
        public static decimal? AddTax(decimal? basePrice)
        {
            if (basePrice == null)
                return null;
            return AddTax(basePrice.Value);
        }
        public static decimal AddTax(decimal basePrice)
        {
            // Fixed 5% plus 9.975% combined rate, regardless of any stored tax: 10.00 gives 11.50.
            return RoundForTax(basePrice * 1.14975m);
        }
        public static decimal? RemoveTax(decimal? taxIncluded)
        {
            if (taxIncluded == null)
                return null;
            return RemoveTax(taxIncluded.Value);
        }
        public static decimal RemoveTax(decimal taxIncluded)
        {
            // Multiplies by the reciprocal of 1.14975 to undo AddTax: 11.50 gives 10.00.
            return Math.Round(taxIncluded * 0.8697542944118286584040m, 2);
        }
        public override string ToString()
        {
            return $"{TaxCode} {TaxName} {this.Tax1.DecimalToString(false)}%/{this.Tax2.DecimalToString(false)}%";
        }

        public decimal ReverseAmount(decimal amountWithTax)
        {
            if (amountWithTax == 0)
                return 0;
            // Uses both rates together: 113.00 with 13% and 0% gives 100.00.
            return Math.Round(Util.SafeDivision(amountWithTax, Decimal.One + ((this.Tax1 + this.Tax2) / 100)), 2);
        }

        public static Tax Select(int id)
        {
            return Tax.All.FirstOrDefault(t => t.Id == id);
        }



        /// <summary>
        /// A code of zero means the default tax; an unknown code falls back to the default through
        /// the cache, or null when the default itself is missing.
        /// </summary>
        public static Tax Select(char taxCode)
        {
            if (taxCode == 0)
                taxCode = Transaction.DefautTax;
            using (var cn = GetConnection())
            {
                var cm = new SqlCommand("select top 1 data from tax(nolock) where TaxCode = @pTaxCode", cn);
                cm.Parameters.Add("@pTaxCode", System.Data.SqlDbType.Char).Value = taxCode;
                cm.CommandType = System.Data.CommandType.Text;

                var dr = cm.ExecuteReader();
                if (dr.Read())
                {
                    Tax tax = JsonConvert.DeserializeObject<Tax>((string)dr[0]);
                    AddToCache(tax);
                    return tax;
                }
                else
                    return taxCode != Transaction.DefautTax ? Cache(Transaction.DefautTax) : null;
            }
        }


        /// <summary>
        /// A result with the default code means 'F' was absent, so a 5% federal-only tax is created
        /// and stored.
        /// </summary>
        public static Tax GetFederalOnlyTax()
        {
            var ar = Select('F');
            if (ar == null || ar.TaxCode == Transaction.DefautTax)
            {
                ar = new Tax();
                ar.TaxName = "TPS seulement";
                ar.TaxCode = 'F';
                ar.Tax1 = 5;
                ar.Save();
            }
            return ar;
        }

        /// <summary>
        /// Only the first row of each tax code is kept; later duplicates are deleted from the
        /// table.
        /// </summary>
        public static List<Tax> Find()
        {
            List<Tax> ar = new List<Tax>();
            using (var cn = WebSite.Sql.GetConnection())
            {
                var cm = new SqlCommand("select data from tax (nolock)", cn);
                cm.CommandType = System.Data.CommandType.Text;
                var dr = cm.ExecuteReader();
                var doubles = new HashSet<char>();
                while (dr.Read())
                {
                    Tax tax = JsonConvert.DeserializeObject<Tax>((string)dr[0]);

                    if (!doubles.Contains(tax.TaxCode))
                    {
                        ar.Add(tax);
                        doubles.Add(tax.TaxCode);
                        AddToCache(tax);
                    }
                    else
                    {
                        tax.Delete();
                    }

                }
            }
            return ar;
        }
        public void Delete()
        {
            if (this.Id == 0)
                return;
            WebSite.Sql.ExectSql($"delete from {SqlTableName} where Id = {this.Id}");
            WebSite.Deleted<Tax>.DeleteObject(this, null);
            CacheRemove();
        }
        /// <summary>
        /// A new tax is first inserted to obtain an Id, then its JSON Data and code are written by
        /// that Id.
        /// </summary>
        public void Save()
        {
            if (this.Id == 0)
                using (var cn = GetConnection())
                using (var cm = new SqlCommand($"insert into {SqlTableName} ({"TaxCode"}) values (@pTaxCode);select @@identity", cn))
                {
                    cm.Parameters.Add("@pTaxCode", System.Data.SqlDbType.Char).Value = this.TaxCode;
                    this.Id = DbNullToInt(cm.ExecuteScalar());
                }
            using (var cn = GetConnection())
            {
                using (var cm = new SqlCommand($"update {SqlTableName} set Data = @pData, {"TaxCode"} = @pTaxCode where Id = {this.Id}", cn))
                {
                    cm.Parameters.Add("@pData", System.Data.SqlDbType.NVarChar).Value = JsonConvert.SerializeObject(this, Util.JsonSettingsNoDefault);
                    cm.Parameters.Add("@pTaxCode", System.Data.SqlDbType.Char).Value = this.TaxCode;
                    cm.ExecuteNonQuery();
                }
            }
            // The cache is cleared so the next read reloads from the table.
            CacheRemove();
            WebSite.CommunicationServer.Current.Broadcast(this);

        }


        private static void AddToCache(List<Tax> taxes)
        {
            HttpRuntime.Cache.Insert("SqlTableName", taxes);
        }

        /// <summary>
        /// Removes each per-code entry of the cached list before the list itself.
        /// </summary>
        public static void CacheRemove()
        {
            (HttpRuntime.Cache["SqlTableName"] as List<Tax>)?.ForEach(t => RemoveCache(t.TaxCode));
            HttpRuntime.Cache.Remove("SqlTableName");
        }
        static void AddToCache(Tax tax)
        {
            HttpRuntime.Cache.Insert(CacheCode(tax.TaxCode), tax);
        }

        public static List<Tax> All
        {
            get
            {
                List<Tax> all = HttpRuntime.Cache["SqlTableName"] as List<Tax>;
                if (all == null)
                {
                    all = Find();
                    AddToCache(all);
                }
                return all;
            }
        }
        /// <summary>
        /// A missing code caches whatever Select returns, which may be the default tax under this
        /// code's key.
        /// </summary>
        public static Tax Cache(char taxCode)
        {
            Tax tax = HttpRuntime.Cache[CacheCode(taxCode)] as Tax;
            if (tax == null)
            {
                tax = Select(taxCode);
                HttpRuntime.Cache.Insert(CacheCode(taxCode), tax);
            }
            return tax;
        }
        static string CacheCode(char taxCode)
        {
            return $"tax{taxCode}";
        }

        static void RemoveCache(char taxCode)
        {
            HttpRuntime.Cache.Remove(CacheCode(taxCode));
        }

        static Tax GetTaxDefault
        {
            get
            {
                return new Tax
                {
                    TaxCode = 'S',
                    TaxName = "Standard",
                    Tax1 = 5,
                    Tax2 = 9.975m,
                    Match = "QC"
                };
            }
        }
        static Tax GetTaxZero
        {
            get
            {
                return new Tax
                {
                    TaxCode = 'Z',
                    TaxName = "Zero",

                };

            }
        }

        /// <summary>
        /// Creates each built-in tax only when its code is not yet in the table; existing rates are
        /// never overwritten.
        /// </summary>
        public static void AutoCreateTaxes()
        {
            HashSet<char> codes = new HashSet<char>(Find().Select(t => t.TaxCode));
            if (!codes.Contains('S'))
                GetTaxDefault.Save();
            if (!codes.Contains('Z'))
                GetTaxZero.Save();

            if (!codes.Contains('O'))
                new Tax()
                {
                    TaxCode = 'O',
                    TaxName = "Ontario",
                    Tax1 = 13,
                    Match = "ON"
                }.Save();
            if (!codes.Contains('G'))
                new Tax()
                {
                    TaxCode = 'G',
                    TaxName = "Fédéral seulement",
                    Tax1 = 5,
                    Match = "AB,NU,NT,YT"
                }.Save();

            if (!codes.Contains('K'))
                new Tax()
                {
                    TaxCode = 'K',
                    TaxName = "Saskatchewan",
                    Tax1 = 5,
                    Tax2 = 6,
                    Match = "SK"
                }.Save();

            if (!codes.Contains('C'))
                new Tax()
                {
                    TaxCode = 'C',
                    TaxName = "C. Britannique + Manitoba",
                    Tax1 = 5,
                    Tax2 = 7,
                    Match = "BC,MB"
                }.Save();

            if (!codes.Contains('H'))
                new Tax()
                {
                    TaxCode = 'H',
                    TaxName = "Harmonisé",
                    Tax1 = 15,
                    Match = "NS,NB,NF,NL,PE"
                }.Save();
        }

        public static string GetTaxName(char taxCode)
        {
            Tax tax = Select(taxCode);
            if (tax == null)
                return taxCode.ToString();
            return tax.TaxName;
        }
        /// <summary>
        /// Fills the cache with the default and zero taxes without touching the database.
        /// </summary>
        public static void SetDefaultTaxToCaching()
        {
            var taxes = new List<Tax>();
            var tax = GetTaxDefault;
            taxes.Add(tax);
            AddToCache(tax);
            tax = GetTaxZero;
            taxes.Add(tax);
            AddToCache(tax);
            AddToCache(taxes);
        }
    }
}
