#!/usr/bin/env bash
# Builds the launcher and starts it under Mono with a virtual display (Xvfb). The run's data
# (LocalApplicationData) lives in $XDG_DATA_HOME, by default .run/data in this folder.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 001_Bribetro/src/UI2Distribution/UI2Distribution.csproj -nologo -v q
. build/mono-env.sh
export XDG_DATA_HOME="${XDG_DATA_HOME:-$PWD/.run/data}"
mkdir -p "$XDG_DATA_HOME"
exec xvfb-run -a mono "001_Bribetro/src/UI2Distribution/bin/Debug/BRIBETRO LOST ARK Manager.exe" "$@"
