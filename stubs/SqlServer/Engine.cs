// Part of the SQL Server stand-in (development and tests): databases (one SQLite file each, served
// through one shared connection), CREATE TABLE translation and the declared-type side table.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
  public class SqlError : Exception
  {
    public int Number; public byte Class;
    public SqlError(int number, string msg, byte cls = 16) : base(msg) { Number = number; Class = cls; }
  }

  public class Server
  {
    public readonly string DataDir;
    readonly Dictionary<string, Db> open = new Dictionary<string, Db>(StringComparer.OrdinalIgnoreCase);
    readonly object sync = new object();

    public Server(string dataDir)
    {
      DataDir = dataDir;
      Directory.CreateDirectory(dataDir);
      if (FileOf("master") == null) CreateDatabase("master");
    }

    /// <summary>The file of a database, found case-insensitively, or null.</summary>
    public string FileOf(string name)
    {
      foreach (var f in Directory.GetFiles(DataDir, "*.sqlite")) {
        if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) return f;
      }
      return null;
    }

    public List<string> DatabaseNames()
    {
      var names = Directory.GetFiles(DataDir, "*.sqlite").Select(f => Path.GetFileNameWithoutExtension(f)).ToList();
      names.Sort((a, b) => a.Equals("master", StringComparison.OrdinalIgnoreCase) ? -1 : b.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
      return names;
    }

    public int DbId(string name)
    {
      var names = DatabaseNames();
      int i = names.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
      if (i < 0) return -1;
      // Ids follow name order here, so a user database's id changes when another is created or
      // dropped; SQL Server assigns the id at creation and keeps it.
      return i == 0 ? 1 : i + 4; // master is 1; user databases start at 5 as in SQL Server
    }

    public Db Get(string name)
    {
      lock (sync) {
        if (open.TryGetValue(name, out var db)) return db;
        var file = FileOf(name);
        if (file == null) return null;
        db = new Db(Path.GetFileNameWithoutExtension(file), file);
        open[name] = db;
        return db;
      }
    }

    public void CreateDatabase(string name)
    {
      if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
        throw new SqlError(102, "Incorrect syntax near '" + name + "'.", 15);
      lock (sync) {
        if (FileOf(name) != null) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
        var file = Path.Combine(DataDir, name + ".sqlite");
        var db = new Db(name, file);
        open[name] = db;
      }
    }

    string BackupFile(string disk)
    {
      var safe = new string(disk.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray());
      Directory.CreateDirectory(Path.Combine(DataDir, "backups"));
      return Path.Combine(DataDir, "backups", safe);
    }

    public void Backup(string name, string disk)
    {
      var db = Get(name);
      if (db == null) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
      var file = BackupFile(disk);
      // An existing backup file is replaced; SQL Server by default appends a new backup set to the
      // media.
      if (File.Exists(file)) File.Delete(file);
      lock (db.Lock) {
        using (var dest = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString())) {
          dest.Open();
          db.Conn.BackupDatabase(dest);
        }
      }
    }

    public void Restore(string name, string disk)
    {
      var file = BackupFile(disk);
      if (!File.Exists(file)) throw new SqlError(3201, "Cannot open backup device '" + disk + "'. Operating system error 2(The system cannot find the file specified.).");
      lock (sync) {
        // An existing database is refused even when the statement says WITH REPLACE, which SQL
        // Server accepts.
        if (FileOf(name) != null) throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + name + "' database.");
        File.Copy(file, Path.Combine(DataDir, name + ".sqlite"));
      }
    }

    public void DropDatabase(string name)
    {
      lock (sync) {
        var file = FileOf(name);
        if (file == null) throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
        if (name.Equals("master", StringComparison.OrdinalIgnoreCase)) throw new SqlError(3708, "Cannot drop the database 'master' because it is a system database.");
        if (open.TryGetValue(name, out var db)) {
          lock (db.Lock) { db.Dropped = true; db.Conn.Close(); db.Conn.Dispose(); }
          open.Remove(name);
        }
        SqliteConnection.ClearAllPools();
        File.Delete(file);
      }
    }
  }

  public class Db
  {
    public readonly string Name;
    public readonly SqliteConnection Conn;
    public readonly object Lock = new object();
    public bool Dropped;
    public Session TxOwner;           // session whose BEGIN opened the SQLite transaction
    // declared type per table and column
    public Dictionary<string, Dictionary<string, string>> Types = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public Db(string name, string file)
    {
      Name = name;
      Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
      Conn.Open();
      // SQL Server's default collation is case-insensitive beyond ASCII too (É = é)
      Conn.CreateCollation("NOCASE", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
      Exec("PRAGMA journal_mode=WAL");
      Exec("PRAGMA synchronous=NORMAL");
      Exec("CREATE TABLE IF NOT EXISTS __coltypes (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, PRIMARY KEY (tbl, col))");
      LoadTypes();
    }

    public void Exec(string sql)
    {
      using (var c = Conn.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
    }

    public void LoadTypes()
    {
      Types.Clear();
      using (var c = Conn.CreateCommand()) {
        c.CommandText = "select tbl, col, type from __coltypes";
        using (var r = c.ExecuteReader()) {
          while (r.Read()) TypeMap(r.GetString(0))[r.GetString(1)] = r.GetString(2);
        }
      }
    }

    Dictionary<string, string> TypeMap(string table)
    {
      if (!Types.TryGetValue(table, out var m)) { m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Types[table] = m; }
      return m;
    }

    public string DeclaredType(string table, string column)
    {
      if (table == null || column == null) return null;
      return Types.TryGetValue(table, out var m) && m.TryGetValue(column, out var t) ? t : null;
    }

    /// <summary>Declared type of a column in any of the given tables.</summary>
    public string DeclaredTypeIn(IEnumerable<string> tables, string column)
    {
      foreach (var t in tables) {
        var d = DeclaredType(t, column);
        if (d != null) return d;
      }
      return null;
    }

    // ------------------------------------------------------------------ DDL

    /// <summary>Runs a T-SQL CREATE TABLE as SQLite DDL and records the declared column types.</summary>
    public void CreateTable(List<Token> t)
    {
      int i = 2;
      string table = t[i].Text;
      while (i + 2 < t.Count && t[i + 1].IsP(".")) { i += 2; table = t[i].Text; }
      int open = i + 1;
      if (open >= t.Count || !t[open].IsP("(")) throw new SqlError(102, "Incorrect syntax near '" + table + "'.", 15);
      int close = TSql.GroupEnd(t, open) - 1;
      // elements split on depth-1 commas
      var elements = new List<List<Token>>();
      var cur = new List<Token>(); int depth = 0;
      for (int j = open + 1; j < close; j++) {
        if (t[j].IsP("(")) depth++; else if (t[j].IsP(")")) depth--;
        if (depth == 0 && t[j].IsP(",")) { elements.Add(cur); cur = new List<Token>(); continue; }
        cur.Add(t[j]);
      }
      if (cur.Count > 0) elements.Add(cur);

      var defs = new List<string>();
      var types = new List<(string col, string type)>();
      string identityPk = null;
      foreach (var e in elements) {
        if (e.Count == 0) continue;
        if (e[0].Is("CONSTRAINT") || e[0].Is("PRIMARY") || e[0].Is("UNIQUE") || e[0].Is("FOREIGN") || e[0].Is("CHECK") || e[0].Is("INDEX")) {
          var c = e[0].Is("CONSTRAINT") ? e.Skip(2).ToList() : e;
          if (c.Count > 0 && c[0].Is("INDEX")) continue;
          var cols = c.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
          // a PRIMARY KEY on the identity column is already declared on the column
          if (cols.Count > 0 && cols[0].Is("PRIMARY") && identityPk != null) {
            var names = cols.Where(x => x.IsName && !x.Is("PRIMARY") && !x.Is("KEY") && !x.Is("ASC") && !x.Is("DESC")).ToList();
            if (names.Count == 1 && names[0].Text.Equals(identityPk, StringComparison.OrdinalIgnoreCase)) continue;
          }
          defs.Add(string.Join(" ", cols.Select(x => x.Render())));
          continue;
        }
        string col = e[0].Text;
        int k = 1;
        string typeName = e[k].Text.ToLowerInvariant(); k++;
        if (k < e.Count && e[k].IsP("(")) {
          int end = TSql.GroupEnd(e, k);
          typeName += "(" + string.Join(",", e.Skip(k + 1).Take(end - k - 2).Where(x => !x.IsP(",")).Select(x => x.Text.ToLowerInvariant())) + ")";
          k = end;
        }
        bool identity = false, pk = false, notNull = false, unique = false;
        string def = null;
        while (k < e.Count) {
          var m = e[k];
          if (m.Is("IDENTITY")) { identity = true; k++; if (k < e.Count && e[k].IsP("(")) k = TSql.GroupEnd(e, k); continue; }
          if (m.Is("NOT") && k + 1 < e.Count && e[k + 1].Is("NULL")) { notNull = true; k += 2; continue; }
          if (m.Is("NULL")) { k++; continue; }
          if (m.Is("PRIMARY")) { pk = true; k += 2; continue; }
          if (m.Is("UNIQUE")) { unique = true; k++; continue; }
          if (m.Is("CONSTRAINT")) { k += 2; continue; }
          if (m.Is("COLLATE")) { k += 2; continue; }
          if (m.Is("DEFAULT")) {
            k++;
            int end;
            if (e[k].IsP("(")) end = TSql.GroupEnd(e, k);
            else if (e[k].IsP("-") || e[k].IsP("+")) end = k + 2;
            else if (k + 1 < e.Count && e[k + 1].IsP("(")) end = TSql.GroupEnd(e, k + 1);
            else end = k + 1;
            def = TSql.ToSqlite(e.GetRange(k, end - k), v => "NULL", n => "NULL", "select 1");
            k = end; continue;
          }
          k++; // CLUSTERED, NONCLUSTERED, ROWGUIDCOL, ...
        }
        var ct = ColType.FromDeclared(typeName);
        string affinity = ct == null ? "" :
          ct.Kind == CT.Int || ct.Kind == CT.Bit ? "INTEGER" :
          ct.Kind == CT.Money || ct.Kind == CT.Decimal ? "NUMERIC" :
          ct.Kind == CT.Float ? "REAL" :
          ct.Kind == CT.VarBinary ? "BLOB" : "TEXT";
        bool text = ct != null && (ct.Kind == CT.NVarChar || ct.Kind == CT.Guid);
        var sb = new StringBuilder("[" + col + "] ");
        // IDENTITY seed and increment are ignored (values start at 1 and step by 1), and the
        // column always becomes the primary key; in SQL Server an identity column need not be a
        // key.
        if (identity) { sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT"); identityPk = col; }
        else if (pk && affinity == "INTEGER") sb.Append("INTEGER PRIMARY KEY");
        else { sb.Append(affinity); if (pk) sb.Append(" PRIMARY KEY"); }
        if (notNull && !identity) sb.Append(" NOT NULL");
        if (unique) sb.Append(" UNIQUE");
        if (def != null) sb.Append(" DEFAULT (").Append(def).Append(")");
        // A declared COLLATE is dropped and text columns always get NOCASE, so a case-sensitive
        // SQL Server collation still compares case-insensitively here.
        if (text) sb.Append(" COLLATE NOCASE");
        defs.Add(sb.ToString());
        types.Add((col, typeName));
      }
      Exec("CREATE TABLE [" + table + "] (" + string.Join(", ", defs) + ")");
      foreach (var (c, ty) in types) {
        using (var cmd = Conn.CreateCommand()) {
          cmd.CommandText = "insert or replace into __coltypes (tbl, col, type) values ($t, $c, $y)";
          cmd.Parameters.AddWithValue("$t", table); cmd.Parameters.AddWithValue("$c", c); cmd.Parameters.AddWithValue("$y", ty);
          cmd.ExecuteNonQuery();
        }
        TypeMap(table)[c] = ty;
      }
    }

    /// <summary>CREATE [UNIQUE] [NON]CLUSTERED INDEX name ON table (cols) [INCLUDE(..)] [WITH(..)] [ON ..]</summary>
    public void CreateIndex(List<Token> t)
    {
      bool unique = t.Any(x => x.Is("UNIQUE"));
      int i = t.FindIndex(x => x.Is("INDEX"));
      string name = t[i + 1].Text;
      int on = t.FindIndex(i, x => x.Is("ON"));
      int j = on + 1; string table = t[j].Text;
      while (j + 2 < t.Count && t[j + 1].IsP(".")) { j += 2; table = t[j].Text; }
      int open = j + 1;
      int end = TSql.GroupEnd(t, open);
      var cols = string.Join(" ", t.GetRange(open, end - open).Select(x => x.Render()));
      Exec("CREATE " + (unique ? "UNIQUE " : "") + "INDEX [" + name + "] ON [" + table + "] " + cols);
    }

    public void DropTable(List<Token> t)
    {
      int i = 2; bool ifExists = false;
      if (t[i].Is("IF") && t[i + 1].Is("EXISTS")) { ifExists = true; i += 2; }
      string table = t[i].Text;
      while (i + 2 < t.Count && t[i + 1].IsP(".")) { i += 2; table = t[i].Text; }
      Exec("DROP TABLE " + (ifExists ? "IF EXISTS " : "") + "[" + table + "]");
      using (var cmd = Conn.CreateCommand()) {
        cmd.CommandText = "delete from __coltypes where tbl = $t";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.ExecuteNonQuery();
      }
      Types.Remove(table);
    }

    /// <summary>Name of the unique index or primary key that a SQLite UNIQUE failure ("t.a, t.b") hit.</summary>
    public string UniqueIndexName(string table, List<string> cols, out bool isPk)
    {
      isPk = false;
      try {
        var indexes = new List<(string name, string origin)>();
        using (var c = Conn.CreateCommand()) {
          c.CommandText = "PRAGMA index_list([" + table + "])";
          using (var r = c.ExecuteReader()) while (r.Read()) if (r.GetInt64(2) == 1) indexes.Add((r.GetString(1), r.GetString(3)));
        }
        foreach (var (name, origin) in indexes) {
          var icols = new List<string>();
          using (var c = Conn.CreateCommand()) {
            c.CommandText = "PRAGMA index_info([" + name + "])";
            using (var r = c.ExecuteReader()) while (r.Read()) icols.Add(r.GetString(2));
          }
          if (icols.Count == cols.Count && icols.All(x => cols.Contains(x, StringComparer.OrdinalIgnoreCase))) {
            if (origin == "pk") { isPk = true; return "PK_" + table; }
            return name.StartsWith("sqlite_autoindex") ? "UQ_" + table : name;
          }
        }
      } catch { }
      isPk = true;
      return "PK_" + table;
    }
  }
}
