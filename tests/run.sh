#!/usr/bin/env bash
# Builds every project (Security.slnx) and runs all tests; non-zero when a build or a test fails.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Security.slnx
dotnet test Security.slnx --no-build
