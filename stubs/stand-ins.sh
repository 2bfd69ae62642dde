# Functions for starting the stand-ins (sourced by tests/run.sh and start.sh).
# start_stand_ins <sql-port> <database-file> [<qr-port>]: builds and starts the SQL Server stand-in
# (a new database file is created from database/schema.sql and database/seed.sql) and, given a
# port, the QR code image stand-in; returns once they listen. stop_stand_ins ends them.

STAND_IN_PIDS=""

wait_listening() {
  local log=$1
  for _ in $(seq 1 300); do
    grep -q "listening on" "$log" 2>/dev/null && return 0
    sleep 0.2
  done
  echo "stand-in did not start:" >&2
  cat "$log" >&2
  return 1
}

start_stand_ins() {
  local root
  root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
  dotnet build -v q "$root/stubs/SqlServerStandIn" >/dev/null
  local log="$2.log"
  rm -f "$log"
  dotnet "$root/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll" "$1" "$2" \
    "$root/database/schema.sql" "$root/database/seed.sql" >"$log" 2>&1 &
  STAND_IN_PIDS="$STAND_IN_PIDS $!"
  wait_listening "$log"
  if [ -n "${3:-}" ]; then
    dotnet build -v q "$root/stubs/QrCodeStandIn" >/dev/null
    dotnet "$root/stubs/QrCodeStandIn/bin/Debug/net10.0/QrCodeStandIn.dll" "$3" >"$2.qr.log" 2>&1 &
    STAND_IN_PIDS="$STAND_IN_PIDS $!"
    wait_listening "$2.qr.log"
  fi
}

stop_stand_ins() {
  [ -n "$STAND_IN_PIDS" ] && kill $STAND_IN_PIDS 2>/dev/null || true
  STAND_IN_PIDS=""
}
