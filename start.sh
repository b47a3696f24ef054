#!/usr/bin/env bash
# Builds the program and its stand-ins, starts the stand-in server, points the program at it and
# runs the program; the stand-in server stops when the program ends.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build -nologo -v q AStockFloatWatch.csproj
dotnet build -nologo -v q stubs/StandInServer/StandInServer.csproj
mono stubs/StandInServer/bin/Debug/net48/StandInServer.exe "$STANDIN_DATA" "$STANDIN_PFX" "$STANDIN_PFX_PASSWORD" > "$build/server.port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$build/server.port" ] && break; sleep 0.2; done
port=$(head -n 1 "$build/server.port")
printf '{"serverBaseUrl":"http://localhost:%s/","requestTimeoutSeconds":10}\n' "$port" > bin/Debug/net48/auth.config.json
export http_proxy="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port"
mono bin/Debug/net48/AStockFloatWatch.exe
