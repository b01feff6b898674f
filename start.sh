#!/usr/bin/env bash
# Builds the launcher and starts it under Mono with a virtual display (Xvfb). The run's data
# (LocalApplicationData) lives in $XDG_DATA_HOME, by default .run/data in this folder. The page
# is played over the WebView2 stand-in's line channel on WEBVIEW2_STANDIN_PORT (default 18444):
# run stubs/WebView2/drive.py within 15 s of the start, or the host shows its failure surface.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/UI2Distribution/UI2Distribution.csproj -nologo -v q
. build/mono-env.sh
export XDG_DATA_HOME="${XDG_DATA_HOME:-$PWD/.run/data}"
mkdir -p "$XDG_DATA_HOME"
export WEBVIEW2_STANDIN_PORT="${WEBVIEW2_STANDIN_PORT:-18444}"
# The launcher gets a process group of its own, which the processes it starts (the update helper,
# the restarted version) keep; the display lives until that group is empty.
exec xvfb-run -a bash -c 'setsid mono "$0" "$@" & launcher=$!; wait $launcher; code=$?
while kill -0 -- -$launcher 2>/dev/null; do sleep 1; done; exit $code' \
    "src/UI2Distribution/bin/Debug/BRIBETRO LOST ARK Manager.exe" "$@"
