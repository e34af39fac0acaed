#!/usr/bin/env bash
# Makes an employee through the program's own classes (Oblelor.Employee, Db.Employees), for example the first one of a new
# database, which nobody can log in to otherwise. Run it once the program has started (the database exists).
#   tools/create-employee.sh USERNAME PASSWORD [PERMISSIONS]
# PERMISSIONS: Pos.Shared.Permission names, comma-separated (default: every right). RUN_DIR as for run.sh (default ./run).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN_DIR="${RUN_DIR:-$ROOT/run}"
USERNAME="${1:?usage: create-employee.sh USERNAME PASSWORD [PERMISSIONS]}"; PASSWORD="${2:?password}"
PERMISSIONS="${3:-PointOfSale, Report, AdminReport, Employee, Setting, Settings, ProductEdit, GiftCard, EjournalList, TransactionDelete, Edit_Store, GestionPages, AdvanceMarketing, CanBackOffice, TechSupport}"
CONNECTION="$(grep -o 'connectionString="[^"]*"' "$RUN_DIR/app/Web.config" | head -1 | sed 's/connectionString="//; s/"$//')"
SCRIPT="$(mktemp --suffix=.cs)"
trap 'rm -f "$SCRIPT"' EXIT
cat > "$SCRIPT" <<CS
var db = new Oblelor.Database.SqlServer.SqlServerDatabase(@"$CONNECTION");
Oblelor.GlobalDb.Default = db;
var employee = new Oblelor.Employee { Username = @"$USERNAME", DateCreated = DateTime.Now,
  Permissions = (Pos.Shared.Permission)Enum.Parse(typeof(Pos.Shared.Permission), @"$PERMISSIONS") };
employee.SetPassword(@"$PASSWORD");
db.Employees.Upsert(employee);
Console.WriteLine("employee " + employee.Id + " " + employee.Username);
CS
cd "$RUN_DIR/app/bin" && csharp -r:System.Data -r:System.Web -r:WebSite.dll -r:protobuf-net.dll -r:Newtonsoft.Json.dll "$SCRIPT"
