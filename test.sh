#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Bribetro.Tests/Bribetro.Tests.csproj -nologo -v q
. build/mono-env.sh
# LocalApplicationData of the test run, so no test touches the user's own data.
export XDG_DATA_HOME="$(mktemp -d)"
# The stand-in for the remote hosts, serving what the tests put in its content folder.
. stubs/server/start.sh "$(mktemp -d)" "${STUB_SERVER_PORT:-18443}"
trap 'kill "$STUB_SERVER_PID" 2>/dev/null' EXIT
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Bribetro.Tests/bin/Debug/Bribetro.Tests.dll -noshadow "$@"
