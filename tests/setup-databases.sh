#!/usr/bin/env bash
# Starts MariaDB and PostgreSQL on loopback (Debian's packages, installed by .ci/run) and creates
# the test database "odatatest" on each, with user odata / password odata; creates the SQLite
# test database /tmp/odatatest.db.
set -e
cd "$(dirname "$0")/data"

if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql < mariadb.sql

read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
for i in $(seq 60); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
su postgres -c "psql -q -v ON_ERROR_STOP=1" >/dev/null 2>&1 <<'SQL'
SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'odatatest';
DROP DATABASE IF EXISTS odatatest;
DROP ROLE IF EXISTS odata;
CREATE ROLE odata LOGIN PASSWORD 'odata';
CREATE DATABASE odatatest OWNER odata;
SQL
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d odatatest -c 'ALTER SCHEMA public OWNER TO odata'"
PGPASSWORD=odata psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U odata -d odatatest -f postgres.sql >/dev/null

rm -f /tmp/odatatest.db
sqlite3 /tmp/odatatest.db < sqlite.sql
