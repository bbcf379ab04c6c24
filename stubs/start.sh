#!/usr/bin/env bash
# Starts the launcher as a user would, against the server stand-in: builds if needed, serves the
# release (stubs/release with the stand-in GanWoW.exe) on 127.0.0.1:PORT (default 8085), prepares
# client/ with the stand-in Wow.exe and Launcher.exe beside it, and runs the launcher there.
# The server stops when the launcher closes.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${1:-8085}
for project in src/Launcher.csproj stubs/Server/Server.csproj stubs/GanWoW/GanWoW.csproj; do
	dotnet build -nologo -v q "$project" >/dev/null
done
release=stubs/Server/bin/release
rm -rf "$release" && cp -r stubs/release "$release"
cp stubs/GanWoW/bin/Debug/net48/GanWoW.exe "$release/"
mono stubs/Server/bin/Debug/net48/Server.exe "$port" "$release" &
server=$!
trap 'kill $server' EXIT
mkdir -p client
[ -f client/Wow.exe ] || cp stubs/GanWoW/bin/Debug/net48/GanWoW.exe client/Wow.exe
cp src/bin/Debug/net48/Launcher.exe client/
cd client && DRARAREX_ENDPOINT="http://127.0.0.1:$port" mono Launcher.exe
