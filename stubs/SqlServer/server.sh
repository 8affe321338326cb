#!/usr/bin/env bash
# Starts/stops the SQL Server stand-in: a private PostgreSQL cluster plus the TDS listener in front of it.
#   server.sh start|stop
# Settings (environment):
#   SQLSERVER_PORT          TDS port on 127.0.0.1             (default 1433)
#   SQLSERVER_SA_PASSWORD   password of the login "sa"         (default Standin_1)
#   SQLSERVER_PG_PORT       port of the private PostgreSQL     (default 55432)
#   SQLSERVER_STANDIN_DIR   data, logs and pid files           (default /tmp/sqlserver-standin; must be reachable by
#                           the postgres user when run as root)
#   SQLSERVER_TRACE=1       the stand-in prints each statement it receives to $SQLSERVER_STANDIN_DIR/standin.log
# Needs Debian's postgresql package (binaries in /usr/lib/postgresql/*/bin, or PGBIN) and the dotnet SDK.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORT="${SQLSERVER_PORT:-1433}"
SA_PASSWORD="${SQLSERVER_SA_PASSWORD:-Standin_1}"
PG_PORT="${SQLSERVER_PG_PORT:-55432}"
DIR="${SQLSERVER_STANDIN_DIR:-/tmp/sqlserver-standin}"
PGDATA="$DIR/pg"
SOCK="$DIR/sock"
PGBIN="${PGBIN:-$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)}"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# PostgreSQL refuses to run as root: run its tools as the postgres user then.
as_pg() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

pg_running() {
    as_pg "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1
}

start_pg() {
    mkdir -p "$DIR" "$SOCK"
    if [ "$(id -u)" = 0 ]; then chown postgres: "$DIR" "$SOCK"; fi
    if [ ! -f "$PGDATA/PG_VERSION" ]; then
        as_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres -E UTF8 --locale=C.UTF-8 --auth-local=peer --auth-host=scram-sha-256 >"$DIR/initdb.log"
        cat >"$PGDATA/pg_hba.conf" <<EOF
local all postgres peer
local all all scram-sha-256
host all all 127.0.0.1/32 scram-sha-256
EOF
        cat >>"$PGDATA/postgresql.conf" <<EOF
listen_addresses = '127.0.0.1'
port = $PG_PORT
unix_socket_directories = '$SOCK'
EOF
    fi
    if ! pg_running; then
        as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -l "$DIR/postgres.log" -w -t 60 start >/dev/null
    fi
    local psql=(as_pg "$PGBIN/psql" -h "$SOCK" -p "$PG_PORT" -U postgres -d postgres -v ON_ERROR_STOP=1 -qAt)
    local pw="${SA_PASSWORD//\'/\'\'}"
    "${psql[@]}" <<EOF
SET client_min_messages = warning;
SELECT format(CASE WHEN EXISTS (SELECT FROM pg_roles WHERE rolname = 'sa')
                   THEN 'ALTER ROLE sa LOGIN CREATEDB PASSWORD %L' ELSE 'CREATE ROLE sa LOGIN CREATEDB PASSWORD %L' END, '$pw') \gexec
GRANT pg_read_all_settings TO sa;
SELECT 'CREATE DATABASE master OWNER sa' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'master') \gexec
EOF
}

start_standin() {
    if [ -f "$DIR/standin.pid" ] && kill -0 "$(cat "$DIR/standin.pid")" 2>/dev/null; then
        echo "SQL Server stand-in already running (pid $(cat "$DIR/standin.pid"))"
        return
    fi
    dotnet build "$HERE/SqlServer.csproj" -c Release -o "$DIR/bin" -v quiet -nologo >"$DIR/build.log" 2>&1 \
        || { cat "$DIR/build.log"; exit 1; }
    SQLSERVER_PORT="$PORT" SQLSERVER_PG_HOST=127.0.0.1 SQLSERVER_PG_PORT="$PG_PORT" \
        nohup dotnet "$DIR/bin/SqlServer.dll" >"$DIR/standin.log" 2>&1 </dev/null &
    echo $! >"$DIR/standin.pid"
    for _ in $(seq 1 120); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
            echo "SQL Server stand-in listening on 127.0.0.1,$PORT (PostgreSQL on 127.0.0.1:$PG_PORT)"
            return
        fi
        if ! kill -0 "$(cat "$DIR/standin.pid")" 2>/dev/null; then
            cat "$DIR/standin.log"; exit 1
        fi
        sleep 0.5
    done
    echo "stand-in did not open port $PORT" >&2
    exit 1
}

stop_all() {
    if [ -f "$DIR/standin.pid" ]; then
        local pid
        pid="$(cat "$DIR/standin.pid")"
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
        fi
        rm -f "$DIR/standin.pid"
    fi
    if [ -f "$PGDATA/PG_VERSION" ] && pg_running; then
        as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -m fast -w stop >/dev/null
    fi
}

case "${1:-}" in
    start) start_pg; start_standin ;;
    stop) stop_all ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
