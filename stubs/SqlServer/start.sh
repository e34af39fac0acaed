#!/bin/sh
# Starts the SQL Server stand-in (development and tests) on 127.0.0.1:PORT with its SQLite files
# in DATA_DIR, building it first if needed. It runs in the background (pid in DATA_DIR/sqlserver.pid,
# output in DATA_DIR/sqlserver.log); the script returns once the server listens and prints
# "SqlServer stand-in ready on 127.0.0.1:PORT ...". With FOREGROUND=1 it runs in the foreground.
#   usage: stubs/SqlServer/start.sh PORT DATA_DIR
#   stop:  kill $(cat DATA_DIR/sqlserver.pid)
set -e
PORT="${1:?usage: start.sh PORT DATA_DIR}"
DATA="${2:?usage: start.sh PORT DATA_DIR}"
HERE="$(cd "$(dirname "$0")" && pwd)"
DLL="$HERE/bin/Debug/net10.0/SqlServer.dll"

if [ ! -f "$DLL" ] || [ -n "$(find "$HERE" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL")" ]; then
  dotnet build "$HERE/SqlServer.csproj" -nologo -v q >&2
fi

mkdir -p "$DATA"
DATA="$(cd "$DATA" && pwd)"
if [ "$FOREGROUND" = "1" ]; then
  exec dotnet "$DLL" --port "$PORT" --data "$DATA"
fi

if [ -f "$DATA/sqlserver.pid" ] && grep -q "SqlServer.dll" "/proc/$(cat "$DATA/sqlserver.pid")/cmdline" 2>/dev/null; then
  echo "SqlServer stand-in already running (pid $(cat "$DATA/sqlserver.pid"))"
  exit 0
fi

nohup dotnet "$DLL" --port "$PORT" --data "$DATA" > "$DATA/sqlserver.log" 2>&1 &
echo $! > "$DATA/sqlserver.pid"
i=0
while [ $i -lt 300 ]; do
  if grep -q "ready on" "$DATA/sqlserver.log" 2>/dev/null; then
    grep "ready on" "$DATA/sqlserver.log"
    exit 0
  fi
  if ! kill -0 "$(cat "$DATA/sqlserver.pid")" 2>/dev/null; then
    echo "SqlServer stand-in failed to start:" >&2
    cat "$DATA/sqlserver.log" >&2
    exit 1
  fi
  sleep 0.1
  i=$((i + 1))
done
echo "SqlServer stand-in did not become ready in 30 s" >&2
exit 1
