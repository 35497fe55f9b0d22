#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:8080 (nginx in front of
# fastcgi-mono-server4), with the MongoDB stand-in, slapd and aiosmtpd beside it; Ctrl-C stops all.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/src/BackEndTemplate.csproj" -nologo -v q
source "$root/stubs/services.sh"
cd "$RUN_DIR"
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > "$RUN_DIR/fastcgi.log" 2>&1 &
sed "s|@DIR@|$RUN_DIR|g; s|@ROOT@|$root/src|g" "$root/nginx.conf" > "$RUN_DIR/nginx.conf"
echo "serving on http://127.0.0.1:8080 (logs in $RUN_DIR)"
nginx -c "$RUN_DIR/nginx.conf" -g 'daemon off;'
