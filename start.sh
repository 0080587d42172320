#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:$PORT/ with fastcgi-mono-server4 behind nginx,
# in the foreground; Ctrl-C (or TERM) stops both servers.
#   PORT     the address's port (default 8080); the FastCGI server listens on PORT+1
#   WEBROOT  the web root to serve (default Valretia.Page beside this script)
#   RUNDIR   where nginx's config, pid, logs and temp files go (default run/ beside this script)
#   NOBUILD  set to 1 to skip the build
set -eu
here=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8080}
WEBROOT=$(cd "${WEBROOT:-$here/Valretia.Page}" && pwd)
RUNDIR=${RUNDIR:-$here/run}
FCGIPORT=$((PORT + 1))

if [ "${NOBUILD:-0}" != 1 ]; then
  dotnet build "$here/Valretia.Page/Valretia.Page.csproj" -nologo -v q
fi

# The folders the code writes into, and the live database from the schema when it is missing.
mkdir -p "$WEBROOT/Attach" "$WEBROOT/Common/Temp" "$WEBROOT/App_Data/Backup" "$RUNDIR/tmp"
if [ ! -f "$WEBROOT/App_Data/Valretia.db" ]; then
  sed "s#http://127.0.0.1:8080#http://127.0.0.1:$PORT#" "$WEBROOT/App_Data/Schema.sql" | sqlite3 "$WEBROOT/App_Data/Valretia.db"
fi

cat > "$RUNDIR/nginx.conf" <<NGINX
$( [ "$(id -u)" = 0 ] && echo "user root root;" )
worker_processes 1;
daemon off;
pid $RUNDIR/nginx.pid;
error_log $RUNDIR/nginx-error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_max_body_size 50m;
  client_body_temp_path $RUNDIR/tmp/body;
  proxy_temp_path $RUNDIR/tmp/proxy;
  fastcgi_temp_path $RUNDIR/tmp/fastcgi;
  uwsgi_temp_path $RUNDIR/tmp/uwsgi;
  scgi_temp_path $RUNDIR/tmp/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $WEBROOT;
    location ~ ^/(Theme|Common/Skin|Attach)/ { try_files \$uri =404; }
    location ~ ^/(App_Data|bin)/ { return 403; }
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGIPORT;
    }
  }
}
NGINX

fastcgi-mono-server4 /applications=/:"$WEBROOT" /socket=tcp:127.0.0.1:$FCGIPORT /printlog=false > "$RUNDIR/fastcgi.log" 2>&1 &
fcgi=$!
nginx -c "$RUNDIR/nginx.conf" -p "$RUNDIR" &
web=$!
trap 'kill $web $fcgi 2>/dev/null; wait 2>/dev/null' EXIT INT TERM
echo "Serving $WEBROOT on http://127.0.0.1:$PORT/"
wait -n $web $fcgi
