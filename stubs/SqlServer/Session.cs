// Part of the SQL Server stand-in (development and tests): one client connection. Reads TDS
// messages (PRELOGIN, LOGIN7, SQL batch, RPC, transaction manager) and runs their statements.

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
  public class Session
  {
    readonly Server server;
    readonly NetworkStream ns;
    int packetSize = 4096;
    string loginDb = "master";
    Db db;
    static int spidCounter = 51;
    readonly int spid;
    bool inTx; Db txDb; byte[] txDesc = new byte[8]; static long txCounter;
    long? lastIdentity;
    long lastRowCount;
    readonly Dictionary<int, (string decl, string sql)> prepared = new Dictionary<int, (string, string)>();
    int nextHandle = 1;

    public Session(Server server, TcpClient client)
    {
      this.server = server;
      ns = client.GetStream();
      spid = System.Threading.Interlocked.Increment(ref spidCounter);
    }

    // ------------------------------------------------------------------ packets

    byte[] ReadExact(int n)
    {
      var b = new byte[n]; int got = 0;
      while (got < n) {
        int r = ns.Read(b, got, n - got);
        if (r <= 0) throw new EndOfStreamException();
        got += r;
      }
      return b;
    }

    (byte type, byte[] payload, bool reset) ReadMessage()
    {
      var ms = new MemoryStream();
      byte type = 0; bool reset = false, first = true;
      while (true) {
        var h = ReadExact(8);
        int len = (h[2] << 8) | h[3];
        if (first) { type = h[0]; reset = (h[1] & 0x08) != 0; first = false; }
        var body = ReadExact(len - 8);
        ms.Write(body, 0, body.Length);
        if ((h[1] & 0x01) != 0) break;
      }
      return (type, ms.ToArray(), reset);
    }

    void Send(byte[] data)
    {
      int max = packetSize - 8, pos = 0; byte id = 1;
      do {
        int n = Math.Min(max, data.Length - pos);
        bool last = pos + n >= data.Length;
        var pkt = new byte[n + 8];
        pkt[0] = 0x04; pkt[1] = (byte)(last ? 1 : 0);
        pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
        pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid; pkt[6] = id++; pkt[7] = 0;
        Array.Copy(data, pos, pkt, 8, n);
        ns.Write(pkt, 0, pkt.Length);
        pos += n;
      } while (pos < data.Length);
      ns.Flush();
    }

    // ------------------------------------------------------------------ main loop

    public void Run()
    {
      try {
        while (true) {
          var (type, payload, reset) = ReadMessage();
          if (reset) ResetSession();
          switch (type) {
            case 0x12: Send(PreloginReply); break;
            case 0x10: if (!Login(payload)) return; break;
            case 0x01: Send(Batch(payload)); break;
            case 0x03: Send(Rpc(payload)); break;
            case 0x0E: Send(TransactionManager(payload)); break;
            case 0x06: { var w = new TdsWriter(); w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); break; }
            default: throw new InvalidDataException("unsupported TDS message type " + type);
          }
        }
      }
      catch (EndOfStreamException) { }
      catch (IOException) { }
      finally { EndTx(false); }
    }

    static readonly byte[] PreloginReply = {
      0x00, 0x00, 0x1a, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01, 0x03, 0x00, 0x22, 0x00, 0x00,
      0x04, 0x00, 0x22, 0x00, 0x01, 0xff, 0x0f, 0x00, 0x07, 0xd0, 0x00, 0x00, 0x02, 0x00, 0x00
    };

    bool Login(byte[] p)
    {
      var r = new TdsReader(p);
      int ps = BitConverter.ToInt32(p, 8);
      if (ps >= 512 && ps <= 32767) packetSize = ps;
      string Field(int at) { int ib = BitConverter.ToUInt16(p, at), cch = BitConverter.ToUInt16(p, at + 2); return Encoding.Unicode.GetString(p, ib, cch * 2); }
      // The password is never checked, so any login to an existing database succeeds; SQL Server
      // rejects wrong credentials.
      string user = Field(40);
      string dbName = Field(68);
      if (string.IsNullOrEmpty(dbName)) dbName = "master";
      var w = new TdsWriter();
      var d = server.Get(dbName);
      if (d == null) {
        w.Message(true, 4060, 1, 11, "Cannot open database \"" + dbName + "\" requested by the login. The login failed.", "STANDIN", 1);
        w.Message(true, 18456, 1, 14, "Login failed for user '" + user + "'.", "STANDIN", 1);
        w.Done(0xFD, 0x02, 0, 0);
        Send(w.ToArray());
        return false;
      }
      db = d; loginDb = d.Name;
      w.EnvChangeString(1, d.Name, "master");
      w.Bytes(new byte[] { 0xe3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xd0, 0x00, 0x34, 0x00 });
      var ack = new TdsWriter();
      ack.B(1); ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 0x0f, 0x00, 0x10, 0x7b });
      var a = ack.ToArray();
      w.B(0xAD); w.U16((ushort)a.Length); w.Bytes(a);
      w.EnvChangeString(4, packetSize.ToString(), "4096");
      w.Done(0xFD, 0, 0, 0);
      Send(w.ToArray());
      Program.Log("login " + user + " db " + d.Name + " spid " + spid);
      return true;
    }

    void ResetSession()
    {
      EndTx(false);
      db = server.Get(loginDb) ?? server.Get("master");
      lastIdentity = null;
      lastRowCount = 0;
    }

    // ------------------------------------------------------------------ transactions

    void BeginTx(TdsWriter w)
    {
      // A nested BEGIN TRAN does not count up: @@TRANCOUNT stays 1 and the first COMMIT ends the
      // transaction, unlike SQL Server.
      if (!inTx) {
        lock (db.Lock) {
          // When another session's transaction is already open on this database, no new one
          // starts, and this session's writes commit or roll back with that one; SQL Server keeps
          // the two apart.
          if (db.TxOwner == null) { db.Exec("BEGIN"); db.TxOwner = this; }
        }
        inTx = true; txDb = db;
        txDesc = BitConverter.GetBytes(System.Threading.Interlocked.Increment(ref txCounter));
      }
      w.EnvChange(8, txDesc, new byte[0]);
    }

    void EndTx(bool commit)
    {
      if (!inTx) return;
      var d = txDb;
      lock (d.Lock) {
        if (d.TxOwner == this) {
          d.TxOwner = null;
          if (!d.Dropped) { try { d.Exec(commit ? "COMMIT" : "ROLLBACK"); } catch (SqliteException) { } }
        }
      }
      inTx = false; txDb = null;
    }

    byte[] TransactionManager(byte[] p)
    {
      var r = new TdsReader(p);
      r.SkipAllHeaders();
      ushort type = r.U16();
      var w = new TdsWriter();
      switch (type) {
        case 5: BeginTx(w); w.Done(0xFD, 0x04, 0, 0); break;
        case 7: case 8: {
          int nameLen = r.More ? r.B() : 0;
          if (type == 8 && nameLen > 0) { w.Done(0xFD, 0x04, 0, 0); break; } // rollback to a savepoint: not kept
          var old = txDesc;
          EndTx(type == 7);
          w.EnvChange(type == 7 ? (byte)9 : (byte)10, new byte[0], old);
          w.Done(0xFD, 0, 0, 0);
          break;
        }
        default: w.Done(0xFD, inTx ? (ushort)0x04 : (ushort)0, 0, 0); break;
      }
      return w.ToArray();
    }

    // ------------------------------------------------------------------ requests

    class Item { public byte[] Pre; public bool HasDone; public ushort Status; public ushort Cmd; public long Rows; }

    class Ctx
    {
      public List<Item> Items = new List<Item>();
      public Dictionary<string, RpcParam> Params = new Dictionary<string, RpcParam>(StringComparer.OrdinalIgnoreCase);
      public SqlError Error;
      public string Sql;
      public void Add(byte[] pre, bool done, ushort status = 0, ushort cmd = 0, long rows = 0)
        => Items.Add(new Item { Pre = pre ?? new byte[0], HasDone = done, Status = status, Cmd = cmd, Rows = rows });
    }

    byte[] Batch(byte[] p)
    {
      var r = new TdsReader(p);
      r.SkipAllHeaders();
      string sql = Encoding.Unicode.GetString(p, r.P, p.Length - r.P);
      var ctx = new Ctx { Sql = sql };
      Run(sql, ctx);
      var w = new TdsWriter();
      var dones = ctx.Items.Where(i => i.HasDone).ToList();
      foreach (var it in ctx.Items) {
        w.Bytes(it.Pre);
        if (!it.HasDone) continue;
        bool last = it == dones[dones.Count - 1] && ctx.Error == null;
        w.Done(0xFD, (ushort)(it.Status | (last ? 0 : 1) | (inTx ? 4 : 0)), it.Cmd, it.Rows);
      }
      if (ctx.Error != null) {
        w.Message(true, ctx.Error.Number, 1, ctx.Error.Class, ctx.Error.Message, "STANDIN", 1);
        w.Done(0xFD, (ushort)(0x02 | (inTx ? 4 : 0)), 0, 0);
      } else if (dones.Count == 0) {
        w.Done(0xFD, (ushort)(inTx ? 4 : 0), 0, 0);
      }
      return w.ToArray();
    }

    static readonly Dictionary<string, int> ProcIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
      { "sp_executesql", 10 }, { "sp_prepare", 11 }, { "sp_execute", 12 }, { "sp_prepexec", 13 }, { "sp_unprepare", 15 }
    };

    byte[] Rpc(byte[] p)
    {
      var r = new TdsReader(p);
      r.SkipAllHeaders();
      ushort nameLen = r.U16();
      int procId; string procName = null;
      if (nameLen == 0xFFFF) procId = r.U16();
      else { procName = r.UcsChars(nameLen); procId = ProcIds.TryGetValue(procName.Trim('[', ']').Replace("dbo.", "").Replace("sys.", ""), out var id) ? id : -1; }
      r.U16(); // option flags
      var ps = new List<RpcParam>();
      var ctx = new Ctx();
      try {
        while (r.More && r.D[r.P] != 0x80 && r.D[r.P] != 0xFF && r.D[r.P] != 0xFE) ps.Add(RpcParam.Read(r));
      } catch (Exception ex) { ctx.Error = new SqlError(8016, ex.Message); }

      var outputs = new List<RpcParam>();
      if (ctx.Error == null) {
        string sql = null; int userStart = 0;
        RpcParam handle = null;
        switch (procId) {
          case 10: sql = ps.Count > 0 ? ps[0].Value as string : null; userStart = 2; break;
          case 13: handle = ps[0]; sql = ps[2].Value as string; userStart = 3; break;
          case 11: handle = ps[0]; sql = null; prepared[nextHandle] = (ps[1].Value as string, ps[2].Value as string); handle.Value = (long)nextHandle++; userStart = ps.Count; break;
          case 12: {
            int h = (int)Values.ToLong(ps[0].Value);
            if (prepared.TryGetValue(h, out var pr)) sql = pr.sql; else ctx.Error = new SqlError(8179, "Could not find prepared statement with handle " + h + ".");
            userStart = 1; break;
          }
          // The handle stays in prepared, whereas SQL Server discards it on sp_unprepare.
          case 15: userStart = ps.Count; break;
          default: ctx.Error = new SqlError(2812, "Could not find stored procedure '" + (procName ?? procId.ToString()) + "'."); break;
        }
        if (procId == 13) { prepared[nextHandle] = (ps[1].Value as string, sql); handle.Value = (long)nextHandle++; }
        if (handle != null) outputs.Add(handle);
        for (int i = userStart; i < ps.Count; i++) {
          var prm = ps[i];
          string n = prm.Name.StartsWith("@") ? prm.Name : "@" + prm.Name;
          ctx.Params[n.ToLowerInvariant()] = prm;
          if (prm.Output) outputs.Add(prm);
          if (prm.Default && !prm.Output && ctx.Error == null && procId != 12)
            ctx.Error = new SqlError(8178, "The parameterized query '(" + (ps.Count > 1 ? ps[1].Value as string : "") + ")" + sql + "' expects the parameter '" + n + "', which was not supplied.");
        }
        if (sql != null && ctx.Error == null) { ctx.Sql = sql; Run(sql, ctx); }
      }

      var w = new TdsWriter();
      foreach (var it in ctx.Items) {
        w.Bytes(it.Pre);
        if (it.HasDone) w.Done(0xFF, (ushort)(it.Status | 1 | (inTx ? 4 : 0)), it.Cmd, it.Rows);
      }
      if (ctx.Error != null) w.Message(true, ctx.Error.Number, 1, ctx.Error.Class, ctx.Error.Message, "STANDIN", 1);
      w.B(0x79); w.I32(ctx.Error != null ? -6 : 0);
      if (ctx.Error == null) {
        foreach (var o in outputs) {
          w.B(0xAC); w.U16(0); w.BVarChar(o.Name); w.B(1); w.I32(0); w.U16(0);
          o.Type.WriteTypeInfo(w);
          object v = o.Value;
          if (o.Type.Kind == CT.Guid && v is string gs) v = Guid.Parse(gs);
          o.Type.WriteValue(w, v);
        }
      }
      w.Done(0xFE, (ushort)((ctx.Error != null ? 2 : 0) | (inTx ? 4 : 0)), 0, 0);
      return w.ToArray();
    }

    // ------------------------------------------------------------------ statements

    void Run(string sql, Ctx ctx)
    {
      Program.Log("[" + spid + " " + db.Name + "] " + sql.Replace("\r", " ").Replace("\n", " "));
      try {
        var statements = TSql.Split(TSql.Tokenize(sql));
        // The first failing statement stops the rest of the batch; SQL Server goes on with the
        // next statement after most errors.
        foreach (var st in statements) Exec(st, ctx);
      }
      catch (SqlError e) { ctx.Error = e; }
      catch (SqliteException e) { ctx.Error = Translate(e); }
      catch (InvalidOperationException e) when (e.Message.StartsWith("Must add values")) {
        var m = Regex.Match(e.Message, "@\\w+");
        ctx.Error = new SqlError(137, "Must declare the scalar variable \"" + (m.Success ? m.Value : "?") + "\".", 15);
      }
      catch (Exception e) { ctx.Error = new SqlError(50000, "stand-in error: " + e.GetType().Name + ": " + e.Message); }
      if (ctx.Error != null) Program.Log("  error " + ctx.Error.Number + ": " + ctx.Error.Message);
    }

    SqlError Translate(SqliteException e)
    {
      string m = e.Message;
      int ix = m.IndexOf("'", StringComparison.Ordinal);
      string msg = Regex.Replace(m, "^SQLite Error \\d+: '", "").TrimEnd('.').TrimEnd('\'');
      var u = Regex.Match(msg, "UNIQUE constraint failed: (.+)$");
      if (u.Success) {
        var cols = u.Groups[1].Value.Split(',').Select(s => s.Trim()).ToList();
        string table = cols[0].Split('.')[0];
        var colNames = cols.Select(c => c.Substring(c.IndexOf('.') + 1)).ToList();
        string idx = db.UniqueIndexName(table, colNames, out bool isPk);
        if (isPk) return new SqlError(2627, "Violation of PRIMARY KEY constraint '" + idx + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
        return new SqlError(2601, "Cannot insert duplicate key row in object 'dbo." + table + "' with unique index '" + idx + "'.", 14);
      }
      var nn = Regex.Match(msg, "NOT NULL constraint failed: (\\w+)\\.(\\w+)");
      // The message always ends in INSERT fails, also for an UPDATE, where SQL Server says UPDATE
      // fails.
      if (nn.Success) return new SqlError(515, "Cannot insert the value NULL into column '" + nn.Groups[2].Value + "', table '" + db.Name + ".dbo." + nn.Groups[1].Value + "'; column does not allow nulls. INSERT fails.");
      var nt = Regex.Match(msg, "no such table: (\\S+)");
      if (nt.Success) return new SqlError(208, "Invalid object name '" + nt.Groups[1].Value.Replace("main.", "") + "'.");
      var nc = Regex.Match(msg, "no such column: (\\S+)");
      if (nc.Success) return new SqlError(207, "Invalid column name '" + nc.Groups[1].Value + "'.");
      var ae = Regex.Match(msg, "table (\\S+) already exists");
      if (ae.Success) return new SqlError(2714, "There is already an object named '" + ae.Groups[1].Value.Trim('"', '[', ']') + "' in the database.");
      if (msg.Contains("syntax error")) return new SqlError(102, "Incorrect syntax: " + msg, 15);
      return new SqlError(50000, msg);
    }

    string Var(string name)
    {
      switch (name) {
        case "@@ROWCOUNT": return lastRowCount.ToString();
        case "@@TRANCOUNT": return inTx ? "1" : "0";
        case "@@SPID": return spid.ToString();
        // Always 0 here; SQL Server gives the number of the last error.
        case "@@ERROR": return "0";
        case "@@VERSION": return "'Microsoft SQL Server stand-in (SQLite " + db.Conn.ServerVersion + ")'";
        case "@@SERVERNAME": return "'STANDIN'";
        default: return "NULL";
      }
    }

    string DbIdOf(string name) { int id = server.DbId(name ?? db.Name); return id < 0 ? "NULL" : id.ToString(); }

    string SysDatabases()
    {
      var names = server.DatabaseNames();
      return string.Join(" UNION ALL ", names.Select(n => "SELECT '" + n.Replace("'", "''") + "' AS name, " + server.DbId(n) + " AS database_id"));
    }

    string SysMasterFiles()
    {
      var names = server.DatabaseNames();
      return string.Join(" UNION ALL ", names.Select(n => "SELECT " + server.DbId(n) + " AS database_id, 1 AS file_id, '" + n.Replace("'", "''") + "' AS name, '"
        + server.FileOf(n).Replace("'", "''") + "' AS physical_name"));
    }

    string ToSqlite(List<Token> t) => TSql.ToSqlite(t, Var, DbIdOf, SysDatabases(), SysMasterFiles);

    SqliteCommand Command(string sqlText, Ctx ctx)
    {
      var cmd = db.Conn.CreateCommand();
      cmd.CommandText = sqlText;
      foreach (var kv in ctx.Params) cmd.Parameters.AddWithValue(kv.Key.ToLowerInvariant(), kv.Value.SqliteValue());
      cmd.Parameters.AddWithValue("@__identity", lastIdentity.HasValue ? (object)lastIdentity.Value : DBNull.Value);
      return cmd;
    }

    object Scalar(string sqlText, Ctx ctx)
    {
      lock (db.Lock) {
        using (var cmd = Command(sqlText, ctx)) return cmd.ExecuteScalar();
      }
    }

    void Exec(Statement st, Ctx ctx)
    {
      var t = st.Tokens;
      if (t.Count == 0) return;
      string first = st.First;
      var w = new TdsWriter();
      switch (first) {
        case "USE": {
          string name = t[1].Text;
          var d = server.Get(name);
          if (d == null) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
          string old = db.Name; db = d;
          w.EnvChangeString(1, d.Name, old);
          w.Message(false, 5701, 1, 0, "Changed database context to '" + d.Name + "'.", "STANDIN", 1);
          ctx.Add(w.ToArray(), true);
          return;
        }
        case "SET": {
          if (t.Count > 3 && t[1].Kind == TK.Param && t[2].IsP("=")) {
            string name = t[1].Text.ToLowerInvariant();
            var v = Scalar("SELECT " + ToSqlite(t.GetRange(3, t.Count - 3)), ctx);
            if (!ctx.Params.TryGetValue(name, out var prm)) throw new SqlError(137, "Must declare the scalar variable \"" + t[1].Text + "\".", 15);
            prm.Value = v is DBNull ? null : v;
            if (prm.Value != null && prm.Type.Kind == CT.Guid) prm.Value = Values.ToGuid(prm.Value);
          }
          ctx.Add(null, true);
          return;
        }
        case "IF": {
          if (st.Condition == null || st.Condition.Count == 0) throw new SqlError(102, "Incorrect syntax near 'if'.", 15);
          var v = Scalar("SELECT CASE WHEN (" + ToSqlite(st.Condition) + ") THEN 1 ELSE 0 END", ctx);
          if (Values.ToLong(v) == 1 && st.Body != null) Exec(st.Body, ctx);
          return;
        }
        case "BEGIN":
          if (t.Count > 1 && (t[1].Is("TRAN") || t[1].Is("TRANSACTION"))) { BeginTx(w); ctx.Add(w.ToArray(), true); return; }
          throw new SqlError(102, "Incorrect syntax near 'BEGIN'.", 15);
        case "COMMIT": case "ROLLBACK": {
          if (!inTx) throw new SqlError(first == "COMMIT" ? 3902 : 3903, "The " + first + " TRANSACTION request has no corresponding BEGIN TRANSACTION.");
          var old = txDesc;
          EndTx(first == "COMMIT");
          w.EnvChange(first == "COMMIT" ? (byte)9 : (byte)10, new byte[0], old);
          ctx.Add(w.ToArray(), true);
          return;
        }
        // Only a done token is sent and no savepoint is kept, unlike SQL Server.
        case "SAVE": ctx.Add(null, true); return;
        case "CREATE": {
          if (t[1].Is("DATABASE")) { server.CreateDatabase(t[2].Text); ctx.Add(null, true); return; }
          if (t[1].Is("TABLE")) { lock (db.Lock) db.CreateTable(t); ctx.Add(null, true); return; }
          if (t.Any(x => x.Is("INDEX"))) { lock (db.Lock) db.CreateIndex(t); ctx.Add(null, true); return; }
          throw new SqlError(50000, "CREATE " + t[1].Text + " is not supported by the stand-in.");
        }
        case "DROP": {
          if (t[1].Is("DATABASE")) {
            string name = t[2].Text;
            // Only this session's database is checked, so a database in use by another session is
            // still dropped; SQL Server refuses with 3702.
            if (db.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, "Cannot drop database \"" + name + "\" because it is currently in use.");
            server.DropDatabase(name); ctx.Add(null, true); return;
          }
          if (t[1].Is("TABLE")) { lock (db.Lock) db.DropTable(t); ctx.Add(null, true); return; }
          throw new SqlError(50000, "DROP " + t[1].Text + " is not supported by the stand-in.");
        }
        case "BACKUP": case "RESTORE": {
          // BACKUP DATABASE [x] TO DISK = 'file' / RESTORE DATABASE [y] FROM DISK = 'file' [WITH MOVE ...]:
          // the backup is a copy of the SQLite file, kept in the data folder under the disk name.
          if (t.Count < 7 || !t[1].Is("DATABASE")) throw new SqlError(50000, first + " is not supported by the SQL Server stand-in.");
          string name = t[2].Text;
          var disk = t.FirstOrDefault(x => x.Kind == TK.Str);
          if (disk == null) throw new SqlError(102, "Incorrect syntax near '" + name + "'.", 15);
          if (first == "BACKUP") server.Backup(name, disk.Text); else server.Restore(name, disk.Text);
          ctx.Add(null, true);
          return;
        }
        case "DECLARE": case "PRINT": case "EXEC": case "EXECUTE": case "ALTER":
          throw new SqlError(50000, first + " is not supported by the SQL Server stand-in.");
      }
      Generic(st, ctx);
    }

    static readonly Regex Aggregate = new Regex("^\\s*(sum|min|max|avg|count)\\s*\\(\\s*(?:distinct\\s+)?(?:[\\[\\]\\w]+\\s*\\.\\s*)?\\[?(\\w+|\\*)\\]?\\s*\\)\\s*$", RegexOptions.IgnoreCase);
    static readonly Regex PlainName = new Regex("^[A-Za-z_#][\\w#$ ]*$");

    void Generic(Statement st, Ctx ctx)
    {
      string sqlText = ToSqlite(st.Tokens);
      string first = st.First;
      ushort curCmd = first == "SELECT" ? (ushort)0xC1 : first == "INSERT" ? (ushort)0xC3 : first == "DELETE" ? (ushort)0xC4 : first == "UPDATE" ? (ushort)0xC5 : (ushort)0xC1;
      lock (db.Lock) {
        if (db.Dropped) throw new SqlError(911, "Database '" + db.Name + "' does not exist.");
        using (var cmd = Command(sqlText, ctx))
        using (var r = cmd.ExecuteReader()) {
          if (r.FieldCount == 0) {
            while (r.Read()) { }
            long n = Math.Max(0, r.RecordsAffected);
            r.Close();
            // Set after an INSERT into any table, also one without an identity column, where SQL
            // Server's SCOPE_IDENTITY would not change.
            if (first == "INSERT" && n > 0) {
              using (var c2 = db.Conn.CreateCommand()) { c2.CommandText = "select last_insert_rowid()"; lastIdentity = (long)c2.ExecuteScalar(); }
            }
            lastRowCount = n;
            ctx.Add(null, true, 0x10, curCmd == 0xC1 ? (ushort)0xC3 : curCmd, n);
            return;
          }
          int fc = r.FieldCount;
          var schema = r.GetSchemaTable();
          var rows = new List<object[]>();
          while (r.Read()) { var row = new object[fc]; r.GetValues(row); rows.Add(row); }
          var types = new ColType[fc]; var names = new string[fc];
          List<string> tables = null;
          for (int i = 0; i < fc; i++) {
            var sr = schema.Rows[i];
            string baseTable = sr["BaseTableName"] as string, baseCol = sr["BaseColumnName"] as string;
            string name = r.GetName(i);
            string decl = db.DeclaredType(baseTable, baseCol);
            if (decl == null && string.IsNullOrEmpty(baseCol)) {
              if (name == "@__identity") { decl = "decimal(38,0)"; name = ""; }
              else {
                var m = Aggregate.Match(name);
                if (m.Success) {
                  string fn = m.Groups[1].Value.ToLowerInvariant();
                  if (fn == "count") decl = "int";
                  else {
                    tables = tables ?? TSql.TablesOf(st.Tokens);
                    decl = db.DeclaredTypeIn(tables, m.Groups[2].Value);
                    if (decl != null && (fn == "sum" || fn == "avg")) {
                      var ct0 = ColType.FromDeclared(decl);
                      // For AVG the scale stays the column's here; SQL Server gives AVG of a
                      // decimal a scale of at least 6.
                      if (ct0 != null && ct0.Kind == CT.Decimal) decl = "decimal(38," + ct0.Scale + ")";
                      if (ct0 != null && ct0.Kind == CT.Int && ct0.Len < 4) decl = "int";
                    }
                  }
                  name = "";
                }
                else if (!PlainName.IsMatch(name)) name = "";
              }
            }
            var ct = ColType.FromDeclared(decl) ?? Infer(rows, i);
            if (ct.Kind == CT.NVarChar && !ct.Max && rows.Any(x => x[i] is string s && s.Length > 4000)) ct.Max = true;
            types[i] = ct; names[i] = name;
          }
          var w = new TdsWriter();
          w.B(0x81); w.U16((ushort)fc);
          for (int i = 0; i < fc; i++) { w.I32(0); w.U16(0x0009); types[i].WriteTypeInfo(w); w.BVarChar(names[i]); }
          foreach (var row in rows) {
            w.B(0xD1);
            for (int i = 0; i < fc; i++) types[i].WriteValue(w, row[i]);
          }
          lastRowCount = rows.Count;
          ctx.Add(w.ToArray(), true, 0x10, 0xC1, rows.Count);
        }
      }
    }

    static ColType Infer(List<object[]> rows, int i)
    {
      bool l = false, d = false, s = false, b = false; bool big = false;
      foreach (var row in rows) {
        switch (row[i]) {
          case long v: l = true; if (v > int.MaxValue || v < int.MinValue) big = true; break;
          case double _: d = true; break;
          case string _: s = true; break;
          case byte[] _: b = true; break;
        }
      }
      if (s) return new ColType { Kind = CT.NVarChar };
      if (b) return new ColType { Kind = CT.VarBinary, Max = true };
      if (d) return ColType.Of(CT.Float, 8);
      if (l) return ColType.Of(CT.Int, big ? 8 : 4);
      return ColType.Of(CT.Int, 4);
    }
  }
}
