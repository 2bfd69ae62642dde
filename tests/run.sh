#!/usr/bin/env bash
# Builds the program and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test tests/SensoryProfileAssessment.Tests
