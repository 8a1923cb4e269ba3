# PostgreSQL on 127.0.0.1 for scripts/test.sh and scripts/start.sh, which source this file with PG_PORT and PG_DIR set:
# installs Debian's `postgresql` when missing, starts the cluster in $PG_DIR on 127.0.0.1:$PG_PORT unless it runs already
# (a fresh one when PG_FRESH is set or none is there; else the one there), and makes the role `telrerex` (password
# `telrerex`, CREATEDB) when missing. PG_STARTED=1 when this run started the cluster; `pg_stop` stops it.
as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
pg_psql() { as_pg "$PG_BIN/psql" -h "$PG_DIR" -p "$PG_PORT" -U postgres -d postgres -v ON_ERROR_STOP=1 -q "$@"; }
pg_stop() { as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -m fast -w stop >/dev/null; }

if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    as_root apt-get update
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

PG_STARTED=
if ! as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" status >/dev/null 2>&1; then
    if [ -n "${PG_FRESH:-}" ] || [ ! -e "$PG_DIR/PG_VERSION" ]; then
        rm -rf "$PG_DIR"
        mkdir -p "$PG_DIR"
        if [ "$(id -u)" = 0 ]; then chown postgres:postgres "$PG_DIR"; fi
        as_pg "$PG_BIN/initdb" -D "$PG_DIR" -U postgres --auth-local=trust --auth-host=scram-sha-256 --no-sync >/dev/null
    fi
    as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -l "$PG_DIR/server.log" -w \
        -o "-c listen_addresses=127.0.0.1 -p $PG_PORT -k $PG_DIR -c fsync=off" start >/dev/null
    PG_STARTED=1
fi
pg_psql -c "DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'telrerex') THEN
        CREATE ROLE telrerex LOGIN CREATEDB PASSWORD 'telrerex'; END IF; END \$\$;"
