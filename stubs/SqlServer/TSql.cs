// Part of the SQL Server stand-in (development and tests): T-SQL tokenizer, statement splitter and
// the rewrite of T-SQL into SQLite.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
  public enum TK { Word, Ident, Str, Num, Param, Var, Punct }

  public class Token
  {
    public TK Kind;
    public string Text;   // Word/Ident/Param/Var: the name; Str: the unquoted value; Num/Punct: as written
    public Token(TK k, string t) { Kind = k; Text = t; }
    public bool Is(string word) => (Kind == TK.Word) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsP(string p) => Kind == TK.Punct && Text == p;
    public bool IsName => Kind == TK.Word || Kind == TK.Ident;
    public string Upper => Text.ToUpperInvariant();
    public override string ToString() => Render();

    public string Render()
    {
      switch (Kind) {
        case TK.Ident: return "[" + Text + "]";
        case TK.Str: return "'" + Text.Replace("'", "''") + "'";
        default: return Text;
      }
    }
  }

  public class Statement
  {
    public List<Token> Tokens = new List<Token>();
    public Statement Body;             // for IF: the statement run when the condition holds
    public List<Token> Condition;      // for IF
    public string First => Tokens.Count > 0 && Tokens[0].Kind == TK.Word ? Tokens[0].Upper : "";
  }

  public static class TSql
  {
    public static List<Token> Tokenize(string sql)
    {
      var list = new List<Token>();
      int i = 0, n = sql.Length;
      while (i < n) {
        char c = sql[i];
        if (char.IsWhiteSpace(c)) { i++; continue; }
        if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
        if (c == '/' && i + 1 < n && sql[i + 1] == '*') {
          int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
          i = e < 0 ? n : e + 2; continue;
        }
        if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
        if (c == '\'') {
          var sb = new StringBuilder(); i++;
          while (i < n) {
            if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
            sb.Append(sql[i++]);
          }
          list.Add(new Token(TK.Str, sb.ToString())); continue;
        }
        if (c == '[') {
          var sb = new StringBuilder(); i++;
          while (i < n) {
            if (sql[i] == ']') { if (i + 1 < n && sql[i + 1] == ']') { sb.Append(']'); i += 2; continue; } i++; break; }
            sb.Append(sql[i++]);
          }
          list.Add(new Token(TK.Ident, sb.ToString())); continue;
        }
        if (c == '"') {
          // A doubled "" inside a quoted identifier is not read as one quote in this stub, unlike
          // SQL Server.
          int e = sql.IndexOf('"', i + 1); if (e < 0) e = n;
          list.Add(new Token(TK.Ident, sql.Substring(i + 1, e - i - 1))); i = e + 1; continue;
        }
        if (c == '@') {
          int s = i; i++;
          bool isVar = i < n && sql[i] == '@'; if (isVar) i++;
          while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
          list.Add(new Token(isVar ? TK.Var : TK.Param, sql.Substring(s, i - s))); continue;
        }
        if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]))) {
          int s = i;
          if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X')) {
            i += 2; while (i < n && Uri.IsHexDigit(sql[i])) i++;
            list.Add(new Token(TK.Num, "X'" + sql.Substring(s + 2, i - s - 2) + "'")); continue;
          }
          while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
          if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+')) {
            i += 2; while (i < n && char.IsDigit(sql[i])) i++;
          }
          list.Add(new Token(TK.Num, sql.Substring(s, i - s))); continue;
        }
        if (char.IsLetter(c) || c == '_' || c == '#') {
          int s = i;
          while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
          list.Add(new Token(TK.Word, sql.Substring(s, i - s))); continue;
        }
        // punctuation, two-character operators first
        if (i + 1 < n) {
          string two = sql.Substring(i, 2);
          if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "!<" || two == "!>" || two == "||") {
            list.Add(new Token(TK.Punct, two)); i += 2; continue;
          }
        }
        list.Add(new Token(TK.Punct, c.ToString())); i++;
      }
      return list;
    }

    static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "USE", "CREATE", "DROP", "BEGIN", "COMMIT", "ROLLBACK",
      "BACKUP", "RESTORE", "DECLARE", "PRINT", "ALTER", "EXEC", "EXECUTE", "TRUNCATE", "SET", "SAVE"
    };

    static readonly HashSet<string> SetOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "IDENTITY_INSERT", "NOCOUNT", "FMTONLY", "NO_BROWSETABLE", "XACT_ABORT", "ANSI_NULLS", "QUOTED_IDENTIFIER",
      "TRANSACTION", "LANGUAGE", "DATEFORMAT", "ARITHABORT", "ANSI_WARNINGS", "CONCAT_NULL_YIELDS_NULL",
      "ANSI_PADDING", "TEXTSIZE", "LOCK_TIMEOUT", "DEADLOCK_PRIORITY", "STATISTICS", "ROWCOUNT",
      "ANSI_NULL_DFLT_ON", "ANSI_DEFAULTS", "IMPLICIT_TRANSACTIONS", "CURSOR_CLOSE_ON_COMMIT", "NUMERIC_ROUNDABORT", "DATEFIRST"
    };

    /// <summary>Splits a batch into statements, at ';' and where a new statement keyword starts.</summary>
    public static List<Statement> Split(List<Token> tokens)
    {
      var result = new List<Statement>();
      var cur = new List<Token>();
      int depth = 0;
      for (int i = 0; i < tokens.Count; i++) {
        var t = tokens[i];
        if (t.IsP(";") && depth == 0) { Flush(result, cur); cur = new List<Token>(); continue; }
        if (depth == 0 && cur.Count > 0 && t.Kind == TK.Word && Starters.Contains(t.Text)
            && StartsNew(cur, t, i + 1 < tokens.Count ? tokens[i + 1] : null)) {
          Flush(result, cur); cur = new List<Token>();
        }
        if (t.IsP("(")) depth++;
        else if (t.IsP(")")) depth--;
        cur.Add(t);
      }
      Flush(result, cur);
      return result;
    }

    // Decides whether keyword t begins a new statement after the tokens already in cur.
    static bool StartsNew(List<Token> cur, Token t, Token next)
    {
      // For IF, the part that matters is the body, if it has started.
      int start = 0;
      if (cur[0].Is("IF")) {
        int bodyStart = FindIfBody(cur);
        if (bodyStart < 0) return false; // t starts the body of the IF
        start = bodyStart;
      }
      var first = cur[start];
      var prev = cur[cur.Count - 1];
      string k = t.Upper;
      if (k == "SET") {
        if (first.Is("UPDATE") && !(next != null && (next.Kind == TK.Param || next.Kind == TK.Var))) return false;
        return next != null && (next.Kind == TK.Param || next.Kind == TK.Var || (next.Kind == TK.Word && SetOptions.Contains(next.Text)));
      }
      if (k == "SELECT") {
        if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) return false;
        if (first.Is("INSERT") && !cur.Skip(start).Any(x => x.Is("VALUES"))) return false;
        if (first.Is("CREATE") && cur.Skip(start).Any(x => x.Is("VIEW"))) return false;
        return true;
      }
      if (k == "BEGIN" || k == "COMMIT" || k == "ROLLBACK" || k == "SAVE") {
        return next != null && (next.Is("TRAN") || next.Is("TRANSACTION") || k != "BEGIN");
      }
      if (k == "DELETE" || k == "UPDATE") {
        if (prev.Is("ON")) return false; // ON DELETE / ON UPDATE in a constraint
      }
      return true;
    }

    // Index in an IF statement's tokens where the body starts, or -1 while it is still the condition.
    static int FindIfBody(List<Token> cur)
    {
      int depth = 0;
      for (int i = 1; i < cur.Count; i++) {
        var t = cur[i];
        if (t.IsP("(")) depth++;
        else if (t.IsP(")")) depth--;
        else if (depth == 0 && t.Kind == TK.Word && Starters.Contains(t.Text) && !t.Is("SET")) return i;
        else if (depth == 0 && t.Is("SET") && i + 1 < cur.Count && (cur[i + 1].Kind == TK.Param || cur[i + 1].Kind == TK.Var)) return i;
      }
      return -1;
    }

    static void Flush(List<Statement> result, List<Token> cur)
    {
      if (cur.Count == 0) return;
      var st = new Statement { Tokens = cur };
      if (cur[0].Is("IF")) {
        int b = FindIfBody(cur);
        if (b > 0) {
          st.Condition = cur.GetRange(1, b - 1);
          var inner = Split(cur.GetRange(b, cur.Count - b));
          st.Body = inner.Count > 0 ? inner[0] : null;
        } else {
          st.Condition = cur.GetRange(1, cur.Count - 1);
        }
      }
      result.Add(st);
    }

    static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "PAGLOCK",
      "XLOCK", "INDEX", "NOWAIT", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "FORCESEEK", "NOEXPAND"
    };

    // End (exclusive) of the parenthesised group opening at i.
    public static int GroupEnd(List<Token> t, int i)
    {
      int depth = 0;
      for (int j = i; j < t.Count; j++) {
        if (t[j].IsP("(")) depth++;
        else if (t[j].IsP(")")) { depth--; if (depth == 0) return j + 1; }
      }
      return t.Count;
    }

    public delegate string VarResolver(string name);

    /// <summary>
    /// Rewrites a DML or SELECT statement's tokens into SQLite text. Parameter names are lower-cased
    /// (T-SQL compares them case-insensitively); @@identity / SCOPE_IDENTITY() become the session
    /// parameter @__identity; other @@variables are resolved through vars.
    /// </summary>
    public static string ToSqlite(List<Token> t, VarResolver vars, Func<string, string> dbId, string sysDatabases, Func<string> sysMasterFiles = null)
    {
      var sb = new StringBuilder();
      var limits = new List<(int depth, string text)>();
      int depth = 0;
      bool insertColumns = t.Count > 0 && t[0].Is("INSERT");
      int insertParen = -1;
      if (insertColumns) {
        for (int j = 1; j < t.Count; j++) {
          if (t[j].IsP("(")) { insertParen = j; break; }
          if (t[j].Is("VALUES") || t[j].Is("SELECT") || t[j].Is("DEFAULT")) break;
        }
      }
      int insertParenEnd = insertParen >= 0 ? GroupEnd(t, insertParen) : -1;

      for (int i = 0; i < t.Count; i++) {
        var tok = t[i];
        // table hints: (nolock), with (nolock, index(...))
        if (tok.IsP("(") && i + 1 < t.Count && t[i + 1].Kind == TK.Word && Hints.Contains(t[i + 1].Text) && (i == 0 || !t[i - 1].Is("INDEX"))
            && i > 0 && (t[i - 1].IsName || t[i - 1].Is("WITH"))) {
          i = GroupEnd(t, i) - 1; continue;
        }
        if (tok.Is("WITH") && i + 2 < t.Count && t[i + 1].IsP("(") && t[i + 2].Kind == TK.Word && Hints.Contains(t[i + 2].Text)) {
          i = GroupEnd(t, i + 1) - 1; continue;
        }
        // table-qualified names in an INSERT column list: (gift.Number, ...)
        if (insertParen >= 0 && i > insertParen && i < insertParenEnd && tok.IsName && i + 1 < t.Count && t[i + 1].IsP(".")) {
          i++; continue;
        }
        // TOP n / TOP (expr) after SELECT [DISTINCT]
        if (tok.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT"))) {
          string text;
          if (i + 1 < t.Count && t[i + 1].IsP("(")) {
            int e = GroupEnd(t, i + 1);
            text = "(" + ToSqlite(t.GetRange(i + 2, e - i - 3), vars, dbId, sysDatabases, sysMasterFiles) + ")";
            i = e - 1;
          } else {
            text = t[i + 1].Kind == TK.Param ? t[i + 1].Text.ToLowerInvariant() : t[i + 1].Text;
            i++;
          }
          // PERCENT is dropped, so TOP 10 PERCENT becomes LIMIT 10 rows, unlike SQL Server, which
          // returns that percentage of the rows.
          if (i + 1 < t.Count && t[i + 1].Is("PERCENT")) i++;
          limits.Add((depth, text));
          continue;
        }
        if (tok.IsP("(")) { depth++; sb.Append(" ("); continue; }
        if (tok.IsP(")")) {
          for (int k = limits.Count - 1; k >= 0; k--) {
            if (limits[k].depth == depth) { sb.Append(" LIMIT ").Append(limits[k].text); limits.RemoveAt(k); }
          }
          depth--; sb.Append(" )"); continue;
        }
        if (tok.Kind == TK.Param) { sb.Append(' ').Append(tok.Text.ToLowerInvariant()); continue; }
        if (tok.Kind == TK.Var) {
          string v = tok.Text.ToUpperInvariant();
          if (v == "@@IDENTITY") sb.Append(" @__identity");
          else sb.Append(' ').Append(vars(v));
          continue;
        }
        if (tok.Kind == TK.Word && i + 2 < t.Count && t[i + 1].IsP("(")) {
          string f = tok.Upper;
          bool empty = t[i + 2].IsP(")");
          if (empty && (f == "GETDATE" || f == "SYSDATETIME" || f == "CURRENT_TIMESTAMP")) { sb.Append(" strftime('%Y-%m-%d %H:%M:%f','now','localtime')"); i += 2; continue; }
          if (empty && (f == "GETUTCDATE" || f == "SYSUTCDATETIME")) { sb.Append(" strftime('%Y-%m-%d %H:%M:%f','now')"); i += 2; continue; }
          // SCOPE_IDENTITY() and @@IDENTITY give the same session value here, unlike SQL Server,
          // where an insert made by a trigger can make them differ.
          if (empty && f == "SCOPE_IDENTITY") { sb.Append(" @__identity"); i += 2; continue; }
          if (empty && f == "NEWID") { sb.Append(" lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-4'||substr(hex(randomblob(2)),2)||'-a'||substr(hex(randomblob(2)),2)||'-'||hex(randomblob(6)))"); i += 2; continue; }
          if (f == "DB_ID") {
            int e = GroupEnd(t, i + 1);
            string name = e - i > 3 && t[i + 2].Kind == TK.Str ? t[i + 2].Text : null;
            sb.Append(' ').Append(dbId(name)); i = e - 1; continue;
          }
          if (f == "ISNULL") { sb.Append(" ifnull"); continue; }
          // SQLite length counts trailing spaces while SQL Server LEN ignores them, so 'ab ' gives
          // 3 here and 2 in SQL Server.
          if (f == "LEN") { sb.Append(" length"); continue; }
        }
        // sys.databases
        if (tok.Is("sys") && i + 2 < t.Count && t[i + 1].IsP(".") && (t[i + 2].Is("databases"))) {
          sb.Append(" (").Append(sysDatabases).Append(")"); i += 2; continue;
        }
        if (tok.Is("sys") && i + 2 < t.Count && t[i + 1].IsP(".") && t[i + 2].Is("master_files") && sysMasterFiles != null) {
          sb.Append(" (").Append(sysMasterFiles()).Append(")"); i += 2; continue;
        }
        if (tok.IsP(".")) { sb.Append('.'); continue; }
        if (i > 0 && t[i - 1].IsP(".")) { sb.Append(tok.Render()); continue; }
        sb.Append(' ').Append(tok.Render());
      }
      foreach (var l in limits.Where(x => x.depth == 0)) sb.Append(" LIMIT ").Append(l.text);
      return sb.ToString().Trim();
    }

    /// <summary>Table names a statement reads or writes (after FROM, JOIN, INTO, UPDATE).</summary>
    public static List<string> TablesOf(List<Token> t)
    {
      var list = new List<string>();
      for (int i = 0; i + 1 < t.Count; i++) {
        if (t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("INTO") || t[i].Is("UPDATE")) {
          int j = i + 1;
          if (!t[j].IsName) continue;
          // dbo.table
          while (j + 2 < t.Count && t[j + 1].IsP(".") && t[j + 2].IsName) j += 2;
          list.Add(t[j].Text);
        }
      }
      return list;
    }
  }
}
