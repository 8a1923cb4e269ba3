#!/usr/bin/env bash
# Starts the back end on a clean machine with the .NET 10 SDK: PostgreSQL (scripts/pg.sh) on 127.0.0.1:55433 with the role
# and the database that appsettings.linux.json names, then builds and runs the program from the repository root, where it
# reads appsettings.linux.json and serves AdminApp/. Ctrl+C stops the program and then the PostgreSQL cluster this run
# started; the data stays in /var/tmp/telrerex-pg.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH

PG_PORT=55433 PG_DIR=/var/tmp/telrerex-pg
source scripts/pg.sh
if [ -n "$PG_STARTED" ]; then trap pg_stop EXIT; fi
if [ -z "$(pg_psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'telrerex_enterprise'")" ]; then
    pg_psql -c "CREATE DATABASE telrerex_enterprise OWNER telrerex"
fi
mkdir -p profiles

dotnet run --project TelreRex.Enterprise.App.csproj
