#!/usr/bin/env bash
# Starts what the plug-in talks to on this machine, each only when it is not running yet: PostgreSQL
# (Debian's cluster) with the role and databases of the example configuration, the SQL Server
# stand-in (stubs/SqlServer) on 127.0.0.1:14330 in front of it, and the SALTO server stand-in
# (stubs/SaltoServer) on 127.0.0.1:8100 with stubs/SaltoServer/salto.xml. Logs go to .run/.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run

version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start >/dev/null 2>&1 || pg_ctlcluster "$version" main status >/dev/null
sql() { su postgres -c "psql -tAqc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname='pelvitia'")" = 1 ] || sql "CREATE ROLE pelvitia LOGIN PASSWORD 'pelvitia'"
for db in pelvitia pelvitia_archive; do
  [ "$(sql "SELECT 1 FROM pg_database WHERE datname='$db'")" = 1 ] || su postgres -c "createdb -O pelvitia $db"
done

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # name port command...
  local name=$1 port=$2
  shift 2
  listening "$port" && return
  nohup "$@" > ".run/$name.log" 2>&1 &
  for _ in $(seq 150); do listening "$port" && return; sleep 0.2; done
  echo "$name did not start: see .run/$name.log" >&2
  return 1
}

dotnet build -v q --nologo stubs/SqlServer >/dev/null
start sqlserver 14330 dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 14330 --postgres "Host=127.0.0.1;Port=5432"
dotnet build -v q --nologo stubs/SaltoServer >/dev/null
start saltoserver 8100 dotnet stubs/SaltoServer/bin/Debug/net10.0/SaltoServer.dll --port 8100 --data stubs/SaltoServer/salto.xml --page-size 2

# The report's fonts, %SystemRoot%\fonts\arial.ttf and verdana.ttf: Debian's fonts under those names.
mkdir -p .run/windows/fonts
ln -sf /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf .run/windows/fonts/arial.ttf
ln -sf /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf .run/windows/fonts/verdana.ttf
