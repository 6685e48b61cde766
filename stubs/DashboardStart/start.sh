#!/usr/bin/env bash
# Stand-in for installing and launching the Dashboard: builds it, lays out the install folder, starts the backend stand-in and plays the scene.
# Usage: bash stubs/DashboardStart/start.sh [state folder]     (default: ${TMPDIR:-/tmp}/firststrike-start)
# Env: FIRSTSTRIKE_BACKEND_PORT (default 5080), ARENA_LOG (the game's Player.log; default: a sample log with detailed logs on).
set -euo pipefail
repo="$(cd "$(dirname "$0")/../.." && pwd)"
state="$(realpath -m "${1:-${TMPDIR:-/tmp}/firststrike-start}")"
port="${FIRSTSTRIKE_BACKEND_PORT:-5080}"
backend="http://127.0.0.1:$port"
out="bin/Debug/net10.0"

dotnet build "$repo/stubs/DashboardStart" -nologo -v q
dotnet build "$repo/stubs/Backend" -nologo -v q

# All First Strike files (settings, logs, databases) go under the state folder.
export XDG_DATA_HOME="$state/share"
settings="$XDG_DATA_HOME/First Strike/Settings"
mkdir -p "$settings"
if [ ! -f "$settings/CollectorConfig.json" ]; then
    log="${ARENA_LOG:-$state/arena/Player.log}"
    if [ -z "${ARENA_LOG:-}" ] && [ ! -f "$log" ]; then
        mkdir -p "$(dirname "$log")"
        printf 'DETAILED LOGS: ENABLED\n' > "$log"
    fi
    printf '{"ConfigVersion": 1, "ArenaLogPath": "%s", "PreviousArenaLogPath": "%s"}\n' \
        "$log" "$(dirname "$log")/Player-prev.log" > "$settings/CollectorConfig.json"
fi

if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    echo "Port $port is in use; set FIRSTSTRIKE_BACKEND_PORT to a free port." >&2
    exit 1
fi
dotnet "$repo/stubs/Backend/$out/FirstStrikeBackend.dll" --urls "$backend" --storage "$state/backend" > "$state/backend.log" 2>&1 &
backend_pid=$!
trap 'kill "$backend_pid" 2>/dev/null || true' EXIT
for _ in $(seq 150); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    kill -0 "$backend_pid" 2>/dev/null || { cat "$state/backend.log" >&2; exit 1; }
    sleep 0.2
done
echo "[start] backend stand-in on $backend (pid $backend_pid, log $state/backend.log)"

# The code's fixed https hosts go to the backend stand-in; Ctrl+C ends the Dashboard, its helpers and the backend.
export FIRSTSTRIKE_HOST_MAP="*=$backend"
dotnet "$repo/stubs/DashboardStart/$out/FirstStrikeDashboardStart.dll" --install "$state/install" --backend "$backend" --stop-helpers
