#!/usr/bin/env bash
# Builds the module, assembles the example site in $RUN_DIR/site (default run/site) and starts on 127.0.0.1 the
# SQL Server stand-in (port SQL_PORT), fastcgi-mono-server4 (FCGI_PORT) and nginx (WEB_PORT).
# "bash start.sh stop" ends what it started, by pid.
set -euo pipefail
cd "$(dirname "$0")"
RUN_DIR=$(realpath -m "${RUN_DIR:-run}")
WEB_PORT=${WEB_PORT:-8080} FCGI_PORT=${FCGI_PORT:-9000} SQL_PORT=${SQL_PORT:-14330}
SITE=$RUN_DIR/site
export MONO_IOMAP=all

if [ "${1:-}" = stop ]; then
    for pid in "$RUN_DIR"/*.pid; do
        [ -e "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
        rm -f "$pid"
    done
    exit 0
fi

dotnet build -c Release -nologo -v q DesktopModules/DNNBackItUp/DNNBackItUp.csproj
dotnet build -c Release -nologo -v q stubs/SqlServer/SqlServer.csproj

mkdir -p "$SITE/bin" "$SITE/DesktopModules/DNNBackItUp" "$SITE/Portals/0" "$RUN_DIR/data"
cp stubs/Website/*.aspx "$SITE/"
sed "s/127.0.0.1,14330/127.0.0.1,$SQL_PORT/" stubs/Website/web.config > "$SITE/web.config"
cp DesktopModules/DNNBackItUp/*.ascx "$SITE/DesktopModules/DNNBackItUp/"
cp DesktopModules/DNNBackItUp/bin/Release/net48/*.dll "$SITE/bin/"
[ -e "$SITE/DNNBackItUp.config" ] || cp BackItUp/DNNBackItUp.config "$SITE/"
[ -e "$RUN_DIR/data/dnn.mdf" ] || head -c 65536 /dev/urandom > "$RUN_DIR/data/dnn.mdf"

cat > "$RUN_DIR/nginx.conf" <<CONF
daemon off;
pid $RUN_DIR/nginx.master;
events {}
http {
    access_log off;
    client_body_temp_path $RUN_DIR/nginx-body;
    server {
        listen 127.0.0.1:$WEB_PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_index Default.aspx;
            fastcgi_buffering off;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

run() {
    local name=$1
    shift
    "$@" > "$RUN_DIR/$name.log" 2>&1 < /dev/null &
    echo $! > "$RUN_DIR/$name.pid"
}
run sqlserver mono stubs/SqlServer/bin/Release/net48/SqlServer.exe "$SQL_PORT" "$RUN_DIR/data"
run fastcgi fastcgi-mono-server4 "/applications=/:$SITE" "/socket=tcp:127.0.0.1:$FCGI_PORT"
run nginx nginx -c "$RUN_DIR/nginx.conf" -e "$RUN_DIR/nginx-error.log"

for i in $(seq 120); do
    if curl -sf -o /dev/null "http://127.0.0.1:$WEB_PORT/Default.aspx"; then
        echo "Module:       http://127.0.0.1:$WEB_PORT/Default.aspx"
        echo "Run schedule: http://127.0.0.1:$WEB_PORT/RunSchedule.aspx"
        echo "Stop:         RUN_DIR=$RUN_DIR bash start.sh stop"
        exit 0
    fi
    sleep 1
done
echo "The site did not answer; logs in $RUN_DIR" >&2
tail -n 20 "$RUN_DIR"/*.log >&2
exit 1
