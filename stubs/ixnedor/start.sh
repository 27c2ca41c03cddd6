#!/usr/bin/env bash
# IXNEDOR API stand-in: server.py on 127.0.0.1:$IXNEDOR_PORT (appSetting IxnedorApiBaseUrl).
# Its backflush acts on the SAP stand-in (stubs/sap, PostgreSQL on $SAP_PG_PORT) through psql.
# Idempotent: resets the state file from data.json and starts the server if it is not running.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
IXNEDOR_PORT=${IXNEDOR_PORT:-18765}
IXNEDOR_STATE=${IXNEDOR_STATE:-/var/tmp/belrevex-ixnedor/state.json}
export SAP_PG_PORT=${SAP_PG_PORT:-54330}

mkdir -p "$(dirname "$IXNEDOR_STATE")"
cp "$here/data.json" "$IXNEDOR_STATE"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$IXNEDOR_PORT") 2>/dev/null; then
  nohup python3 "$here/server.py" "$IXNEDOR_PORT" "$IXNEDOR_STATE" >/dev/null 2>&1 &
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$IXNEDOR_PORT") 2>/dev/null && break; sleep 0.1; done
fi
