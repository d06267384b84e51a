#!/usr/bin/env bash
# Builds every project (Security.slnx) and runs all tests; non-zero when a build or a test fails.
# net10.0 test projects run with `dotnet test`; net48 ones (IsTestProject false) under mono with xunit's console runner.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Security.slnx
dotnet test Security.slnx --no-build -m:1   # one test project at a time: several start services on fixed ports
XUNIT=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48*/xunit.console.exe 2>/dev/null | head -1 || true)
for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
    [ -e "$dll" ] || continue
    mono "$XUNIT" "$dll"
done
