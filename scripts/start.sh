#!/usr/bin/env bash
# Builds the server, makes sure MariaDB and Redis run, and serves src/ with fastcgi-mono-server4
# behind nginx on http://127.0.0.1:8080. Run it again to restart; logs are in src/logs and .run/.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run

dotnet build "$root/src" -c Release
bash "$root/scripts/services.sh"

mkdir -p "$run/temp"
[ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2> /dev/null || true
[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2> /dev/null || true
sleep 1

MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 \
    > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
nginx -p "$run/" -c "$root/scripts/nginx.conf"

echo "Serving on http://127.0.0.1:8080/Index"
