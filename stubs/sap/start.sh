#!/usr/bin/env bash
# SAP Business One on HANA stand-in: a PostgreSQL server (127.0.0.1:$SAP_PG_PORT, database
# SBO_BELREVEX) holding the SAP tables the program queries (schema.sql, seed.sql), behind
# hana_proxy.py (127.0.0.1:$SAP_PORT) that turns the HANA syntax PostgreSQL cannot parse into its
# form. The program connects through unixODBC + odbc-postgresql to the proxy (appSetting
# HanaConnectionString). Idempotent: starts what is not running, then reloads schema and seed.
# Needs the Debian packages postgresql, odbc-postgresql, unixodbc (installs nothing).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
SAP_PORT=${SAP_PORT:-30015}
SAP_PG_PORT=${SAP_PG_PORT:-54330}
SAP_PGDATA=${SAP_PGDATA:-/var/tmp/belrevex-sap/pgdata}
DB=SBO_BELREVEX

pgbin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

mkdir -p "$(dirname "$SAP_PGDATA")"
if [ "$(id -u)" = 0 ]; then chown postgres "$(dirname "$SAP_PGDATA")"; fi
if [ ! -f "$SAP_PGDATA/PG_VERSION" ]; then
  as_pg "$pgbin/initdb" -D "$SAP_PGDATA" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_pg "$pgbin/pg_ctl" -D "$SAP_PGDATA" status >/dev/null 2>&1; then
  as_pg "$pgbin/pg_ctl" -D "$SAP_PGDATA" -l "$SAP_PGDATA/server.log" -w \
    -o "-p $SAP_PG_PORT -c listen_addresses=127.0.0.1 -k /tmp" start >/dev/null
fi

psql_sap() { PGOPTIONS="-c client_min_messages=warning" psql -X -h 127.0.0.1 -p "$SAP_PG_PORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if ! psql_sap -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$DB'" | grep -q 1; then
  psql_sap -d postgres -c "CREATE DATABASE \"$DB\""
fi
psql_sap -d "$DB" -f "$here/schema.sql" >/dev/null
psql_sap -d "$DB" -f "$here/seed.sql" >/dev/null

if ! (exec 3<>"/dev/tcp/127.0.0.1/$SAP_PORT") 2>/dev/null; then
  nohup python3 "$here/hana_proxy.py" "$SAP_PORT" "$SAP_PG_PORT" >/dev/null 2>&1 &
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$SAP_PORT") 2>/dev/null && break; sleep 0.1; done
fi
