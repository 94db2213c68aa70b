#!/usr/bin/env bash
# Starts the setup as a user does, against the stand-ins in stubs/ (the catalog server and the
# Windows task dialogs): ./start.sh [--uri LINK | --self-test /absolute/folder].
# RELEASE=folder serves another release folder than stubs/release.
set -euo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
server=
for project in stubs/CatalogServer src; do
  dotnet build "$project" -nologo -v q >"$log" || { cat "$log"; exit 1; }
done
dotnet stubs/CatalogServer/bin/Debug/net10.0/CatalogServer.dll "$(realpath "${RELEASE:-stubs/release}")" 1.0.0 >"$log" 2>&1 &
server=$!
until url=$(grep -m1 -o 'http://127\.0\.0\.1:[0-9]*' "$log"); do
  kill -0 $server 2>/dev/null || { cat "$log"; exit 1; }
  sleep 0.2
done
# Linux runs only a file with its run bit: the launcher's path gets one, and the install
# overwrites the file in place.
exe="${XDG_DATA_HOME:-$HOME/.local/share}/HLauncher/HLauncher.exe"
mkdir -p "$(dirname "$exe")"
touch "$exe"
chmod +x "$exe"
HLAUNCHER_CATALOG_URL="$url" LD_LIBRARY_PATH="$PWD/stubs/CatalogServer/bin/Debug/net10.0" \
  dotnet src/bin/Debug/net10.0/HLauncherSetup.dll "$@"
