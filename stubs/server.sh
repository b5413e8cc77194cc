#!/usr/bin/env bash
# Stand-in server: lays out a server root and runs a PostgreSQL cluster of its own for it.
#   server.sh start ROOT [PORT]   lays out ROOT, starts the cluster on 127.0.0.1:PORT (default 12379)
#                                 and prints the settings that cgmserverlib's stand-in reads
#   server.sh stop ROOT           ends the cluster started for ROOT, by its pid
# ROOT gets pgsql/bin/<tool>.exe (the machine's PostgreSQL programs), "data\core" (one folder whose
# name holds the backslash, as the code combines it), Clickbox, and pgdata. The cluster trusts
# loopback, has superusers valvivex and cgm, the AIS subscription registry (table ais_subscription
# in database postgres) and two sample AIS databases with a table of rows each.
set -euo pipefail

cmd=${1:?usage: server.sh start|stop ROOT [PORT]}
root=$(mkdir -p "${2:?ROOT missing}" && cd "$2" && pwd)
port=${3:-12379}
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)

as_owner() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

case "$cmd" in
start)
    chmod 755 "$root"
    mkdir -p "$root/pgsql/bin" "$root/data\\core" "$root/Clickbox" "$root/pgsock"
    for tool in pg_dump pg_restore psql; do ln -sf "$pgbin/$tool" "$root/pgsql/bin/$tool.exe"; done
    echo "<core name=\"server\"/>" > "$root/data\\core/server.xml"
    echo "port=$port" > "$root/data\\core/ports.ini"
    echo "<clickbox/>" > "$root/Clickbox/clickbox.xml"
    if [ ! -f "$root/pgdata/PG_VERSION" ]; then
        mkdir -p "$root/pgdata"
        [ "$(id -u)" = 0 ] && chown postgres "$root/pgdata" "$root/pgsock"
        as_owner "$pgbin/initdb" -D "$root/pgdata" -U postgres -A trust -E UTF8 >/dev/null
        fresh=1
    fi
    as_owner "$pgbin/pg_ctl" -D "$root/pgdata" -l "$root/pgdata/server.log" -w \
        -o "-p $port -c listen_addresses=127.0.0.1 -k $root/pgsock" start >/dev/null
    if [ -n "${fresh:-}" ]; then
        sql() { "$pgbin/psql" -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
        sql -d postgres -c "CREATE ROLE valvivex LOGIN SUPERUSER; CREATE ROLE cgm LOGIN SUPERUSER;
            CREATE TABLE ais_subscription (db_name text PRIMARY KEY, ais_db text NOT NULL);"
        for n in 1 2; do
            dbid=$(printf '%08d-0000-0000-0000-%012d' "$n" "$n")
            db="ais$(echo "$dbid" | tr -d -)"
            sql -d postgres -c "CREATE DATABASE $db OWNER valvivex"
            sql -d "$db" -c "CREATE TABLE patient (id int PRIMARY KEY, name text);
                INSERT INTO patient SELECT i, 'patient ' || i || ' of ais $n' FROM generate_series(1, 10 * $n) i;"
            sql -d postgres -c "INSERT INTO ais_subscription VALUES ('$db',
                '<aisDb><dbid>$dbid</dbid><aisType>G3</aisType><aisUrl>http://g2.local/ais/$n</aisUrl></aisDb>');"
        done
    fi
    printf 'export VALVIVEX_SERVER_ROOT=%q\nexport VALVIVEX_PG_PORT=%s\n' "$root" "$port" | tee "$root/server.env"
    ;;
stop)
    pid=$(head -n 1 "$root/pgdata/postmaster.pid" 2>/dev/null || true)
    if [ -n "$pid" ]; then
        kill -INT "$pid"
        while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
    fi
    ;;
*)
    echo "usage: server.sh start|stop ROOT [PORT]" >&2; exit 2 ;;
esac
