#!/usr/bin/env bash
# Builds the solution and runs its tests on a clean machine.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test tests/Backend.Tests/Backend.Tests.csproj
