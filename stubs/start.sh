#!/usr/bin/env bash
# Starts CalteVo (or, with --updater first, the updater) against the stand-ins in stubs/:
# builds the solution, starts the server stand-in on 127.0.0.1:${CALTE_PORT:-5080} unless one answers
# there, links the adb and screen-mirror stand-ins into the program's tools/ folder, then runs the
# program from its folder (config.ini is read from the working directory) with the given options.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${CALTE_PORT:-5080}
out="$root/CalteVo/bin/Debug/net10.0"

log=$(dotnet build "$root/CalteVo.sln" -v q --nologo 2>&1) || { echo "$log" >&2; exit 1; }
mkdir -p "$out/tools"
ln -sf "$root/stubs/adb/adb" "$out/tools/adb"
ln -sf "$root/stubs/scrcpy/scrcpy" "$out/tools/scrcpy"

if ! curl -s -o /dev/null "http://127.0.0.1:$port/api/app/version_info"; then
  nohup dotnet "$root/stubs/Server/bin/Debug/net10.0/Server.dll" --urls "http://127.0.0.1:$port" \
    > "$root/stubs/Server/server.log" 2>&1 &
  for _ in $(seq 50); do
    curl -s -o /dev/null "http://127.0.0.1:$port/api/app/version_info" && break
    sleep 0.2
  done
fi

cd "$out"
if [ "${1:-}" = "--updater" ]; then
  shift
  exec ./Updater "$@"
fi
exec ./CalteVo "$@"
