#!/usr/bin/env bash
# Builds every project in Oblera.sln; with "test", also runs every test project.
# ./build.sh        build
# ./build.sh test   build and test (.NET tests with dotnet test, net48 tests under Mono and Xvfb)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Oblera.sln -c Release -nologo -v q
[ "${1:-}" = test ] || exit 0
dotnet test Oblera.sln -c Release --no-build -nologo -v q
for t in tests/*/bin/Release/net48/*.Tests.dll; do
  [ -e "$t" ] || continue
  MONO_IOMAP=all xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe "$t" -noappdomain
done
