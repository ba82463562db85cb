#!/usr/bin/env bash
# Builds everything and runs every test: net10.0 with dotnet test, the editor's net48 tests under Mono (in Xvfb: E4 opens the window).
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Quaririx.slnx -c Release || exit 1
out=$(mktemp)
dotnet test tests/Quaririx.Tests -c Release -f net10.0 --no-build 2>&1 | tee "$out"; rc1=${PIPESTATUS[0]}
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/Quaririx.Tests/bin/Release/net48/Quaririx.Tests.dll 2>&1 | tee -a "$out"; rc2=${PIPESTATUS[0]}
# dotnet test: "Failed: F, Passed: P"; xunit console: "Total: T, Errors: E, Failed: F"
awk '/Passed: +[0-9]+/ { match($0, /Passed: +[0-9]+/); p += substr($0, RSTART + 8) + 0 }
     /Failed: +[0-9]+/ { match($0, /Failed: +[0-9]+/); f += substr($0, RSTART + 8) + 0 }
     /Total: [0-9]+, Errors/ { match($0, /Total: [0-9]+/); t = substr($0, RSTART + 7) + 0; match($0, /Failed: [0-9]+/); p += t - substr($0, RSTART + 8) }
     END { printf "%d passed, %d failed\n", p, f }' "$out"
[ "$rc1" = 0 ] && [ "$rc2" = 0 ]
