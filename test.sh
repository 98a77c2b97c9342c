#!/bin/bash
# Builds everything and runs all tests under Mono, with a display from Xvfb for the wizard's tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Security.slnx
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log=$(mktemp)
status=0
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Security.Tests.dll -noshadow -parallel none 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+).*/tests: \1 \2 \3/p' "$log" | awk '{ print "tests: " $2 - $3 - $4 " passed, " $3 + $4 " failed" }'
exit $status
