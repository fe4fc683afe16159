#!/usr/bin/env bash
# Starts the serial line stand-in (a socat pseudo-terminal pair) and the device stand-in (DeviceSim) on it.
#   stubs/start-device.sh [MAP] [DeviceSim args...]     e.g. stubs/start-device.sh legacy --echo
# MAP is a map name in stubs/DeviceSim/maps (default legacy) or a path. The app opens /tmp/bellania-app.
# Ctrl+C stops DeviceSim; socat is killed on exit.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
map="${1:-legacy}"
[[ $# -gt 0 ]] && shift
[[ -f "$map" ]] || map="$here/DeviceSim/maps/${map%.txt}.txt"
[[ -f "$map" ]] || { echo "start-device: no map $map" >&2; exit 2; }
command -v socat >/dev/null || { echo "start-device: socat missing (apt-get install -y socat)" >&2; exit 1; }

rm -f /tmp/bellania-app /tmp/bellania-dev
socat pty,raw,echo=0,link=/tmp/bellania-app pty,raw,echo=0,link=/tmp/bellania-dev &
socat_pid=$!
trap 'kill "$socat_pid" 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
for _ in $(seq 100); do
   [[ -e /tmp/bellania-app && -e /tmp/bellania-dev ]] && break
   sleep 0.05
done
[[ -e /tmp/bellania-dev ]] || { echo "start-device: socat made no links" >&2; exit 1; }
echo "start-device: line /tmp/bellania-app <-> /tmp/bellania-dev (socat pid $socat_pid)"
dotnet run --project "$here/DeviceSim" -c Release -- --port /tmp/bellania-dev --map "$map" "$@"
