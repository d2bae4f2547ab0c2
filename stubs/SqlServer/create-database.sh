#!/usr/bin/env bash
# Stand-in for SQL Server with the ASP.NET schema: starts the local PostgreSQL (127.0.0.1:5432) and
# creates the database aspnetdb anew, owned by the login hybrid, with schema.sql and the
# HybridProvider_ResetPassword function.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
for _ in $(seq 50); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 0.2; done
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS aspnetdb;
DROP ROLE IF EXISTS hybrid;
CREATE ROLE hybrid LOGIN PASSWORD 'hybrid-Pass1!';
CREATE DATABASE aspnetdb OWNER hybrid;
SQL
PGPASSWORD='hybrid-Pass1!' psql -q -h 127.0.0.1 -U hybrid -d aspnetdb -v ON_ERROR_STOP=1 \
  -f "$here/schema.sql" -f "$here/HybridProvider_ResetPassword.pgsql"
