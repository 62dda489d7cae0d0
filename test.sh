#!/usr/bin/env bash
# Builds the three parts and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 001_techdb/techdbcom.csproj -nologo -v q
dotnet build tests/Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow "$@"
