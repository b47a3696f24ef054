#!/usr/bin/env bash
# Builds everything and runs the tests under Xvfb with the stand-ins' environment.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
export XDG_DATA_HOME="$build/test-data"
rm -rf "$XDG_DATA_HOME"
xvfb-run -a -s "-screen 0 1280x900x24" dotnet test tests/AStockFloatWatch.Tests.csproj -nologo "$@"
