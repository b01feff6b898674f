#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Bribetro.Tests/Bribetro.Tests.csproj -nologo -v q
. build/mono-env.sh
# LocalApplicationData of the test run, so no test touches the user's own data.
export XDG_DATA_HOME="$(mktemp -d)"
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Bribetro.Tests/bin/Debug/Bribetro.Tests.dll -noshadow "$@"
