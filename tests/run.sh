#!/usr/bin/env bash
# The project's test command: creates the test databases, builds everything and runs all tests.
set -eo pipefail
cd "$(dirname "$0")/.."
bash tests/setup-databases.sh
dotnet build BackEnd.slnx
dotnet test BackEnd.slnx --no-build 2>&1 | tee /tmp/odatadb-test.log
# The runner's summary as a plain closing line.
sed -nE 's/.*Failed: *([0-9]+), Passed: *([0-9]+), Skipped: *([0-9]+).*/\2 passed, \1 failed, \3 skipped/p' /tmp/odatadb-test.log
