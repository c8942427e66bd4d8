#!/usr/bin/env bash
# Builds the solution and runs every test: the .NET tests with dotnet test, the launcher's (net48) under Mono.
set -euo pipefail
cd "$(dirname "$0")"
# The engine stand-in first, once, so that no two projects publish it at the same time.
stubs/Engine/publish.sh
dotnet build Badlands.sln
dotnet test Badlands.sln --no-build

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "${packages}xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" \
  tests/Badlands.Launcher.Tests/bin/Debug/net48/Badlands.Launcher.Tests.dll \
  | awk '{ print } /Total: / { gsub(",", ""); total = $3; errors = $5; failed = $7; skipped = $9 }
         END { printf "launcher: %d passed, %d failed, %d skipped\n", total - errors - failed - skipped, errors + failed, skipped }'
exit "${PIPESTATUS[0]}"
