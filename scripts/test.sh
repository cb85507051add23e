#!/usr/bin/env bash
# Installs what is missing, builds the server, its tests and the example, and runs the tests in
# the 32-bit runtime.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build tests/Tests.csproj -v q -nologo
dotnet build example/Example.csproj -v q -nologo
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
.runtime/usr/bin/mono-sgen --config .runtime/config "$runner" tests/bin/Debug/net48/Tests.dll
