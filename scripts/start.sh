#!/usr/bin/env bash
# Builds LORVOLIX.exe and runs it as a service in the foreground under mono-service; Ctrl+C or
# SIGTERM stops it (LorvolixService.OnStop). Arguments: portal client ids whose databases are to
# exist (see setup.sh).
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh "$@"
dotnet build src/LORVOLIX/LORVOLIX.csproj -nologo -v q -o build/LORVOLIX
export MONO_IOMAP=all
cd build/LORVOLIX
exec mono-service --no-daemon -l:lorvolix.lock LORVOLIX.exe
