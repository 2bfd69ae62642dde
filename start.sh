#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins it needs on this machine: the SQL Server
# stand-in (database data/spa.db, created from database/schema.sql and seed.sql the first time)
# and the QR code image stand-in. Without a display it runs under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/stand-ins.sh
dotnet build -v q SensoryProfileAssessment.slnx >/dev/null
mkdir -p data
trap stop_stand_ins EXIT
start_stand_ins 14330 data/spa.db 18090
exe=SensoryProfileAssessment.WinForm/bin/Debug/net48/SensoryProfileAssessment.WinForm.exe
if [ -n "${DISPLAY:-}" ]; then
  MONO_IOMAP=all mono "$exe"
else
  MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe"
fi
