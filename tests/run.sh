#!/usr/bin/env bash
# Builds the program, starts the SQL Server stand-in on a new database, runs the tests under Mono
# and stops the stand-in. SQL_STAND_IN_PORT picks another port than the one in the tests' app.config.
set -euo pipefail
cd "$(dirname "$0")/.."
. stubs/stand-ins.sh
dotnet build SensoryProfileAssessment.slnx
work=$(mktemp -d)
trap 'stop_stand_ins; rm -rf "$work"' EXIT
port=${SQL_STAND_IN_PORT:-14331}
sed -i "s/127\.0\.0\.1,[0-9]*;/127.0.0.1,$port;/" tests/SensoryProfileAssessment.Tests/bin/Debug/net48/SensoryProfileAssessment.Tests.dll.config
start_stand_ins "$port" "$work/test.db"
# Under Xvfb: a test creates a form, and Mono's Windows Forms needs an X display for that.
xvfb-run -a dotnet test tests/SensoryProfileAssessment.Tests --no-build
