#!/usr/bin/env bash
# Builds Security, starts a throw-away PostgreSQL (127.0.0.1:5433) and the HRM stand-in (127.0.0.1:5081),
# loads the SQL, then: "test" runs the tests, "start" the server, "example" the CustomAttribute example.
# Usage: bash run.sh test | start [HRM-RECORDS.json] | example [HRM-RECORDS.json]
set -euo pipefail
mode=${1:-test}
records=${2:+$(realpath "$2")}
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update && apt-get install -y mono-complete; }
ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1 || { apt-get update && apt-get install -y postgresql; }
pg=$(ls -d /usr/lib/postgresql/*/bin | tail -1)

work=$(mktemp -d)
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$work"
cleanup() {
    [ -n "${hrm:-}" ] && kill "$hrm" 2>/dev/null || true
    as_postgres "$pg/pg_ctl" -D "$work/db" -m fast stop >/dev/null 2>&1 || true
    rm -rf "$work"
}
trap cleanup EXIT
as_postgres "$pg/initdb" -D "$work/db" -U postgres -A trust >/dev/null
as_postgres "$pg/pg_ctl" -D "$work/db" -l "$work/db.log" -w start \
    -o "-p 5433 -k $work -c listen_addresses=127.0.0.1" >/dev/null
sql() { "$pg/psql" -h 127.0.0.1 -p 5433 -U postgres -q -v ON_ERROR_STOP=1 "$@"; }
sql -c "CREATE DATABASE security" -c "CREATE DATABASE uis"
sql -d security -f stubs/sqlserver.sql -f src/schema.sql
sql -d uis -f stubs/uis.sql

export HRM_RECORDS=${records:-$work/hrm.json}
[ -f "$HRM_RECORDS" ] || echo '[]' > "$HRM_RECORDS"
python3 stubs/hrm.py 5081 "$HRM_RECORDS" &
hrm=$!

case "$mode" in
    test) dotnet test tests/Tests.csproj ;;
    start) dotnet build src/Security.csproj -v q -nologo && mono src/bin/Debug/net48/Security.exe ;;
    example) dotnet build example/Example.csproj -v q -nologo && mono example/bin/Debug/net48/Example.exe ;;
    *) echo "usage: bash run.sh test | start [HRM-RECORDS.json] | example [HRM-RECORDS.json]" >&2; exit 2 ;;
esac
