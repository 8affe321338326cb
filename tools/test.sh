#!/usr/bin/env bash
# Builds the program and its tests, starts PostgreSQL and the SQL Server stand-in, and runs the
# tests under mono.
set -euo pipefail
cd "$(dirname "$0")/.."
. tools/common.sh
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 MONO_IOMAP=all

install_missing
dotnet build tests/DatabaseSynchronizer.Tests/DatabaseSynchronizer.Tests.csproj -v quiet -nologo -clp:ErrorsOnly
seed_registry
bash stubs/SqlServer/server.sh start
trap 'bash stubs/SqlServer/server.sh stop' EXIT

packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
set +e
with_display mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/DatabaseSynchronizer.Tests/bin/Debug/net48/DatabaseSynchronizer.Tests.dll 2>&1 | tee /tmp/dbsync-tests.log
status=${PIPESTATUS[0]}
set -e
# The runner's totals as a plain "N passed, N failed" line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/dbsync-tests.log |
    awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped" }'
exit "$status"
