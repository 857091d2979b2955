#!/usr/bin/env bash
# Serves this folder, the web app's root, on 127.0.0.1:<port>: nginx passes every request to
# fastcgi-mono-server4 on 127.0.0.1:<fastcgi port> (default <port>+1). Stops both on exit.
set -euo pipefail
port=${1:?usage: start.sh <port> [fastcgi port]}
fcgi=${2:-$((port + 1))}
site=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
sed -e "s|@RUN@|$run|g" -e "s|@SITE@|$site|g" -e "s|@PORT@|$port|g" -e "s|@FCGI@|$fcgi|g" "$site/nginx.conf" > "$run/nginx.conf"

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait; rm -rf "$run"; }
trap stop EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fcgi" &
pids+=($!)
nginx -c "$run/nginx.conf" &
pids+=($!)
echo "serving $site on http://127.0.0.1:$port/"
wait
