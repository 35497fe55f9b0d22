#!/usr/bin/env bash
# Sourced by start.sh and tests/run.sh: starts, on 127.0.0.1, what the program and its tests need:
# the MongoDB stand-in (27017), slapd as the directory (3890, an empty DC=example,DC=com) and
# aiosmtpd for mail (2525). Logs go to $RUN_DIR; all of them stop when the sourcing shell exits.
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export RUN_DIR=${RUN_DIR:-$(mktemp -d)}
mkdir -p "$RUN_DIR"
trap 'kill $(jobs -p) 2>/dev/null; [ -f "$RUN_DIR/ldap/slapd.pid" ] && kill "$(cat "$RUN_DIR/ldap/slapd.pid")"' EXIT

wait_port() {
  for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.1; done
  echo "nothing listens on port $1" >&2; return 1
}

node "$stubs/mongo/server.js" 27017 > "$RUN_DIR/mongo.log" 2>&1 &
mkdir -p "$RUN_DIR/ldap"
sed "s|@DIR@|$RUN_DIR/ldap|g" "$stubs/ldap/slapd.conf" > "$RUN_DIR/slapd.conf"
slapd -f "$RUN_DIR/slapd.conf" -h ldap://127.0.0.1:3890/ > "$RUN_DIR/slapd.log" 2>&1
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 > "$RUN_DIR/mail.log" 2>&1 &
wait_port 27017; wait_port 3890; wait_port 2525
ldapadd -x -H ldap://127.0.0.1:3890 -D CN=admin,DC=example,DC=com -w secret -f "$stubs/ldap/base.ldif" > /dev/null
