#!/usr/bin/env bash
# Builds and starts the wizard under mono (on a virtual display where there is none).
set -euo pipefail
cd "$(dirname "$0")/.."
. tools/common.sh
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 MONO_IOMAP=all

install_missing
dotnet build DatabaseSynchronizer.csproj -v quiet -nologo -clp:ErrorsOnly
seed_registry
with_display mono bin/Debug/net48/DatabaseSynchronizer.exe
