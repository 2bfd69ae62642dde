#!/usr/bin/env bash
# Builds the program, starts the SQL Server stand-in on a new database, runs the tests under Mono
# and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
. stubs/stand-ins.sh
dotnet build SensoryProfileAssessment.slnx
work=$(mktemp -d)
trap 'stop_stand_ins; rm -rf "$work"' EXIT
start_stand_ins 14331 "$work/test.db"
dotnet test tests/SensoryProfileAssessment.Tests --no-build
