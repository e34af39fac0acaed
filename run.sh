#!/usr/bin/env bash
# Starts the whole program on 127.0.0.1: the SQL Server stand-in (stubs/SqlServer), the ASP.NET application (web/, served by
# Mono's fastcgi-mono-server4) and nginx in front of it. Prints the address when the site answers.
#   ./run.sh [start]   build if needed, start everything in the background
#   ./run.sh stop      stop what `start` started
# Settings (environment): PORT (site, default 8080), SQL_PORT (default 14330), FCGI_PORT (default 9000), WS_PORT (the
#   tills' websocket server, default 8181),
#   RUN_DIR (default ./run: the application's copy, its App_Data and logs, and the database files in RUN_DIR/data).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")" && pwd)"
PORT="${PORT:-8080}"; SQL_PORT="${SQL_PORT:-14330}"; FCGI_PORT="${FCGI_PORT:-9000}"; WS_PORT="${WS_PORT:-8181}"
RUN_DIR="$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)"
export MONO_IOMAP=all

stop() {
  local pids=()
  for f in "$RUN_DIR"/*.pid; do
    [ -f "$f" ] || continue
    pids+=("$(cat "$f")")
    rm -f "$f"
  done
  [ ${#pids[@]} -gt 0 ] || return 0
  kill "${pids[@]}" 2>/dev/null || true
  # the ports are free again only once the processes are gone
  for _ in $(seq 1 100); do
    local alive=0
    for p in "${pids[@]}"; do kill -0 "$p" 2>/dev/null && alive=1; done
    [ $alive = 1 ] || return 0
    sleep 0.1
  done
  kill -9 "${pids[@]}" 2>/dev/null || true
  sleep 0.5
}

wait_port() { # host port seconds
  for _ in $(seq 1 "$3"); do
    (echo > "/dev/tcp/$1/$2") 2>/dev/null && return 0
    sleep 1
  done
  echo "nothing answers on $1:$2" >&2; return 1
}

if [ "${1:-start}" = "stop" ]; then stop; exit 0; fi
stop

[ -f "$ROOT/web/bin/WebSite.dll" ] || dotnet build "$ROOT/Web.csproj" -nologo -v:q
if [ -f "$ROOT/stubs/SqlServer/SqlServer.csproj" ]; then
  "$ROOT/stubs/SqlServer/start.sh" "$SQL_PORT" "$RUN_DIR/data"
  cp "$RUN_DIR/data/sqlserver.pid" "$RUN_DIR/sqlserver.pid"
fi

# the application's copy, with the ports of this run
mkdir -p "$RUN_DIR/app" "$RUN_DIR/nginx"
cp -r "$ROOT/web/." "$RUN_DIR/app/"
sed -i -e "s/127\.0\.0\.1,14330/127.0.0.1,$SQL_PORT/" -e "s|http://127\.0\.0\.1:8080|http://127.0.0.1:$PORT|" \
  -e "s|\"Setting.NotificationPort\" value=\"8181\"|\"Setting.NotificationPort\" value=\"$WS_PORT\"|" "$RUN_DIR/app/Web.config"

fastcgi-mono-server4 /applications=/:"$RUN_DIR/app" /socket=tcp:127.0.0.1:"$FCGI_PORT" /loglevels=Standard \
  /logfile="$RUN_DIR/fastcgi.log" > "$RUN_DIR/fastcgi.out" 2>&1 &
echo $! > "$RUN_DIR/fastcgi.pid"
wait_port 127.0.0.1 "$FCGI_PORT" 60

cat > "$RUN_DIR/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $RUN_DIR/nginx/nginx.pid;
error_log $RUN_DIR/nginx/error.log;
daemon off;
events { worker_connections 256; }
http {
  access_log $RUN_DIR/nginx/access.log;
  client_body_temp_path $RUN_DIR/nginx/body;
  fastcgi_temp_path $RUN_DIR/nginx/fastcgi;
  proxy_temp_path $RUN_DIR/nginx/proxy;
  uwsgi_temp_path $RUN_DIR/nginx/uwsgi;
  scgi_temp_path $RUN_DIR/nginx/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$PORT;
    root $RUN_DIR/app;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
nginx -c "$RUN_DIR/nginx/nginx.conf" -p "$RUN_DIR/nginx" > "$RUN_DIR/nginx/nginx.out" 2>&1 &
echo $! > "$RUN_DIR/nginx.pid"
wait_port 127.0.0.1 "$PORT" 30

# the first request runs Application_Start
curl -s -o "$RUN_DIR/first-request.html" --max-time 300 "http://127.0.0.1:$PORT/" || true
echo "The program runs at http://127.0.0.1:$PORT/ (stop it with: $0 stop)"
