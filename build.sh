#!/usr/bin/env bash
# Builds GalriTix (out/GalriTix.exe), the stand-ins in stubs/ and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/GalriTix.csproj -nologo -v q
bash stubs/build.sh "$PWD/out"
dotnet build tests/GalriTix.Tests/GalriTix.Tests.csproj -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/GalriTix.Tests/bin/Debug/GalriTix.Tests.dll -noshadow | tee /tmp/galritix-tests.txt
rc=${PIPESTATUS[0]}
set -e
# The closing line in the plain form: "N passed, N failed".
grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/galritix-tests.txt | tail -1 |
  awk -F'[:,] *' '{printf "tests: %d passed, %d failed, %d skipped\n", $2-$4-$6-$8, $4+$6, $8}'
exit "$rc"
