// Stand-in for SQL Server, used for development and tests (SQL Server cannot run here).
//
// A small TDS 7.4 server on 127.0.0.1 that Mono's managed System.Data.SqlClient talks to as if it
// were SQL Server. Each T-SQL statement is rewritten where SQLite differs and handed to SQLite
// (Microsoft.Data.Sqlite), one SQLite file per database: <data>/<database>.sqlite.
// It supports only what the project's SQL needs (see the shared sql-inventory.md): SQL batches and
// sp_executesql RPCs with parameters (output parameters too), TOP n, (nolock)/WITH(...) hints,
// @@identity/SCOPE_IDENTITY(), IF @@rowcount / IF [NOT] EXISTS, SET IDENTITY_INSERT (no-op),
// getdate()/getutcdate(), several statements per command, transactions (TDS transaction manager
// requests and BEGIN TRAN/COMMIT/ROLLBACK), USE [db]/ChangeDatabase, sys.databases, DB_ID(),
// CREATE/DROP DATABASE, CREATE TABLE/INDEX (types are remembered in a side table __coltypes so
// result columns go back typed as declared: int, bigint, bit, money, decimal, datetime, date,
// uniqueidentifier, nvarchar, varbinary(max) as PLP), case-insensitive names and text (NOCASE).
// Every database is served through one shared SQLite connection, serialised, so a transaction
// opened by one client is seen by the others (like the (nolock) reads the code relies on).
// Any login is accepted (SQL authentication, no TLS: Encrypt must be false or absent).
//
// Usage:
//   dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 14330 --data /path/to/folder
//     --port N     TCP port on 127.0.0.1 (default 14330)
//     --data DIR   folder of the SQLite files (created if missing; default ./sqldata)
//   Prints "SqlServer stand-in ready on 127.0.0.1:N" on stdout once it listens.
//   Connection string: Server=127.0.0.1,N;Database=X;User ID=sa;Password=x;Encrypt=false
//   As with SQL Server, logging in to a database that does not exist fails (error 4060): use
//   Database=master (or none) to run CREATE DATABASE first.
//   stubs/SqlServer/start.sh PORT DIR builds it if needed, starts it in the background and waits.

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      int port = 14330;
      string data = "sqldata";
      for (int i = 0; i < args.Length; i++) {
        if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
        else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
        else { Console.Error.WriteLine("usage: SqlServer --port N --data DIR"); return 2; }
      }

      SQLitePCL.Batteries_V2.Init();
      var server = new Server(Path.GetFullPath(data));
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine("SqlServer stand-in ready on 127.0.0.1:" + port + " (data " + server.DataDir + ")");
      Console.Out.Flush();

      while (true) {
        var client = listener.AcceptTcpClient();
        client.NoDelay = true;
        var t = new Thread(() => {
          try { new Session(server, client).Run(); }
          catch (Exception ex) { Log("session ended: " + ex.GetType().Name + ": " + ex.Message); }
          finally { try { client.Close(); } catch { } }
        });
        t.IsBackground = true;
        t.Start();
      }
    }

    public static bool Verbose = Environment.GetEnvironmentVariable("SQLSTANDIN_VERBOSE") == "1";

    public static void Log(string s)
    {
      if (Verbose) Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s);
    }
  }
}
