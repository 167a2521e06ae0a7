#!/usr/bin/env bash
# Starts the web application under Mono: fastcgi-mono-server4 behind nginx on http://127.0.0.1:8080/.
# All state (nginx config, temp files, pid, logs) lives in .run/. Both servers stop when this script ends.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
web="$top/BrabeniaTimeCardWebServerControl"
state="$top/.run"
port="${PORT:-8080}"
fcgi_port="${FCGI_PORT:-9000}"
[ -f "$web/bin/Brabenia.TimeCard.WebServer.dll" ] || dotnet build "$top/BrabeniaTimeCard.sln" -c Debug
mkdir -p "$state/tmp" "$state/logs" "$state/data/WebTerminal"
# The web terminal's web.config in the installation folder (.run/data): its stand-in when the web terminal is not installed.
[ -f "$state/data/WebTerminal/web.config" ] || cp "$top/stubs/WebTerminal/web.config" "$state/data/WebTerminal/"
cat > "$state/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $state/nginx.pid;
error_log $state/logs/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $state/logs/nginx-access.log;
  client_body_temp_path $state/tmp/body;
  proxy_temp_path $state/tmp/proxy;
  fastcgi_temp_path $state/tmp/fastcgi;
  uwsgi_temp_path $state/tmp/uwsgi;
  scgi_temp_path $state/tmp/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$port;
    root $web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fcgi_port;
    }
  }
}
CONF
export MONO_IOMAP=all
export HOME="${HOME:-$state}"
fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:$fcgi_port /logfile="$state/logs/fastcgi.log" /loglevels=Standard > "$state/logs/fastcgi.out" 2>&1 &
fcgi=$!
nginx -c "$state/nginx.conf" -p "$state" &
ngx=$!
trap 'kill $ngx $fcgi 2>/dev/null; wait $ngx $fcgi 2>/dev/null || true' EXIT INT TERM
echo "timeCard web application: http://127.0.0.1:$port/"
wait -n $ngx $fcgi
