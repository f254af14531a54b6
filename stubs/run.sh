#!/usr/bin/env bash
# Starts the program with its stand-ins: builds them, starts the game server's stand-in on 127.0.0.1
# (PORT, else the first free port from 5080), runs the Player with the given script file or standard
# input, and stops the server at the end. Arguments go to the Player (a script file, --data <folder>,
# --quiet). The server's log ("[server] ..." lines) goes to the same screen, or to SERVER_LOG if set.
#   stubs/run.sh                     commands typed on standard input
#   stubs/run.sh my-script.txt       commands from a file (click/type/key/wait/waitfor/print/quit)
set -e
cd "$(dirname "$0")/.."
for p in stubs/GameServer/GameServer.csproj stubs/Player/Player.csproj; do
  out=$(dotnet build "$p" -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
done
port=${PORT:-5080}
if [ -z "$PORT" ]; then while (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do port=$((port + 1)); done; fi
url=http://127.0.0.1:$port
if [ -n "$SERVER_LOG" ]; then exec 4>"$SERVER_LOG"; else exec 4>&1; fi
dotnet stubs/GameServer/bin/Debug/net10.0/GameServer.dll "$url" >&4 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; wait $server 2>/dev/null' EXIT
for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
GAME_SERVER_URL=$url dotnet stubs/Player/bin/Debug/net10.0/Player.dll "$@"
