#!/usr/bin/env bash
# Builds the solution and runs its tests on a clean machine. The storage tests need PostgreSQL: installs Debian's
# `postgresql` when missing, starts a throw-away cluster on 127.0.0.1 (a fresh data folder and its own port; one already
# running there is reused), and stops the cluster it started at the end.
set -euo pipefail
cd "$(dirname "$0")/.."

PG_PORT=${PG_PORT:-55432}
PG_DIR=${PG_DIR:-/tmp/telrerex-tests-pg}
export TELREREX_TEST_DB_HOST=127.0.0.1 TELREREX_TEST_DB_PORT=$PG_PORT TELREREX_TEST_DB_USER=telrerex TELREREX_TEST_DB_PASSWORD=telrerex

as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    as_root apt-get update
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

if ! as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" status >/dev/null 2>&1; then
    rm -rf "$PG_DIR"
    mkdir -p "$PG_DIR"
    if [ "$(id -u)" = 0 ]; then chown postgres:postgres "$PG_DIR"; fi
    as_pg "$PG_BIN/initdb" -D "$PG_DIR" -U postgres --auth-local=trust --auth-host=scram-sha-256 --no-sync >/dev/null
    as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -l "$PG_DIR/server.log" -w \
        -o "-c listen_addresses=127.0.0.1 -p $PG_PORT -k $PG_DIR -c fsync=off" start >/dev/null
    trap 'as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -m fast -w stop >/dev/null' EXIT
fi
as_pg "$PG_BIN/psql" -h "$PG_DIR" -p $PG_PORT -U postgres -d postgres -v ON_ERROR_STOP=1 -qc "DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'telrerex') THEN
        CREATE ROLE telrerex LOGIN CREATEDB PASSWORD 'telrerex'; END IF; END \$\$;"

dotnet test tests/Backend.Tests/Backend.Tests.csproj
