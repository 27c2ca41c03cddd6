#!/usr/bin/env bash
# Starts the local stand-ins for the program's hosts on this machine (see README):
# MariaDB with the `trazabilidad` and `WMS` schemas (db/*.sql), then each stubs/*/start.sh.
# Safe to run more than once.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)

if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  (service mariadb start || service mysql start) >/dev/null 2>&1 || (mysqld_safe >/dev/null 2>&1 &)
  for _ in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -u root <<SQL
CREATE DATABASE IF NOT EXISTS trazabilidad CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS WMS CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'belrevex'@'localhost' IDENTIFIED BY 'belrevex';
CREATE USER IF NOT EXISTS 'belrevex'@'127.0.0.1' IDENTIFIED BY 'belrevex';
GRANT ALL ON trazabilidad.* TO 'belrevex'@'localhost';
GRANT ALL ON trazabilidad.* TO 'belrevex'@'127.0.0.1';
GRANT ALL ON WMS.* TO 'belrevex'@'localhost';
GRANT ALL ON WMS.* TO 'belrevex'@'127.0.0.1';
SQL
mysql -u root trazabilidad < "$here/db/trazabilidad.sql"
for f in "$here"/db/*.sql; do
  [ "$f" = "$here/db/trazabilidad.sql" ] || mysql -u root trazabilidad < "$f"
done
for s in "$here"/stubs/*/start.sh; do
  [ -f "$s" ] && bash "$s"
done
