#!/usr/bin/env bash
# Builds and starts the whole program on loopback: MariaDB with the sample database, the SQL Server stand-in
# (stubs/SqlServer), fastcgi-mono-server4 and nginx on http://127.0.0.1:8080/; ends what it started on exit.
#   bash run.sh        serve until Ctrl-C
#   bash run.sh test   run the tests in tests/ against it, and fail when one fails
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
pids=()
started_mariadb=
stop()
{
    kill "${pids[@]}" 2>/dev/null || true
    wait 2>/dev/null || true
    [ -z "$started_mariadb" ] || service mariadb stop >/dev/null
    rm -rf "$work"
}
trap stop EXIT
dotnet build "$root/src" -v q -nologo
dotnet build "$root/stubs/SqlServer" -v q -nologo
if ! service mariadb status >/dev/null 2>&1
then
    service mariadb start
    started_mariadb=1
fi
mariadb < "$root/stubs/SqlServer/sample.sql"
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" 1433 & pids+=($!)
(cd "$work" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:9000 > "$work/fastcgi.log" 2>&1) & pids+=($!)
nginx -p "$work/" -c "$root/nginx.conf" & pids+=($!)
for i in $(seq 60)
do
    (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && curl -sf -o /dev/null -m 60 http://127.0.0.1:8080/api/Home && break
    [ "$i" -lt 60 ] || { echo "The program did not start:"; cat "$work"/*.log; exit 1; }
    sleep 1
done
if [ "${1:-}" = test ]
then
    dotnet test "$root/tests" -nologo
else
    echo "Serving on http://127.0.0.1:8080/ (Ctrl-C stops)"
    wait
fi
