#!/bin/bash
# Builds the client, the proxy-core stand-in and the tests, then runs the tests under Mono in Xvfb.
# The closing line reads "N passed, N failed"; the exit code is non-zero when a test fails.
cd "$(dirname "$0")"
dotnet build tests/ValteRen.Tests -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe | head -1)
log=$(mktemp)
xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" tests/ValteRen.Tests/bin/Release/net48/ValteRen.Tests.dll -noshadow -parallel none 2>&1 | tee "$log"
total=$(grep -o 'Total: [0-9]*' "$log" | grep -o '[0-9]*' | tail -1)
failed=$(grep -o 'Failed: [0-9]*' "$log" | grep -o '[0-9]*' | tail -1)
errors=$(grep -o 'Errors: [0-9]*' "$log" | grep -o '[0-9]*' | tail -1)
rm -f "$log"
[ -z "$total" ] && { echo "0 passed, 1 failed"; exit 1; }
echo "$(( total - failed )) passed, $(( failed + errors )) failed"
[ $(( failed + errors )) -eq 0 ]
