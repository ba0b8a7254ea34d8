#!/usr/bin/env bash
# Builds, starts the server stand-in (its log in server.log) and the player together; the
# server stops when the player ends. Commands come from standard input.
set -e
cd "$(dirname "$0")"
dotnet build -v q --nologo > /dev/null
mono stubs/Server/bin/Debug/net48/Server.exe "${GAME_SERVER_TAIWAN:-127.0.0.1:5080}" > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
mono Player/bin/Debug/net48/Player.exe
