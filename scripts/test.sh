#!/usr/bin/env bash
# Builds everything and runs the tests.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
export MONO_IOMAP=all
dotnet build LORVOLIX.slnx -nologo -v q
dotnet test tests/Tests.csproj --no-build -nologo
