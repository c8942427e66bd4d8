#!/usr/bin/env bash
# Starts the game with the stand-in servers: the servers on free loopback ports, the game's own settings file
# (webServer, gameServer) pointed at them, then the game's start example, which takes typed commands (type help).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${BADLANDS_DATA:-$here/example/Badlands.Start/bin/data}

dotnet build "$here/stubs/Servers/Badlands.Servers.csproj" -nologo -v q >&2
dotnet build "$here/example/Badlands.Start/Badlands.Start.csproj" -nologo -v q >&2

mkdir -p "$data"
servers_log="$data/servers.log"
dotnet "$here/stubs/Servers/bin/Debug/net10.0/Badlands.Servers.dll" --web 0 --game 0 >"$servers_log" 2>&1 &
servers=$!
trap 'kill "$servers" 2>/dev/null || true' EXIT

# The stand-in prints where it listens once both servers are up.
for _ in $(seq 1 300); do
  grep -q '^game server ' "$servers_log" && break
  kill -0 "$servers" 2>/dev/null || { cat "$servers_log" >&2; exit 1; }
  sleep 0.1
done
web=$(sed -n 's/^web server  *\([^ ]*\).*/\1/p' "$servers_log")
game=$(sed -n 's/^game server  *\([^ ]*\).*/\1/p' "$servers_log")
[ -n "$web" ] && [ -n "$game" ] || { echo "the stand-in servers did not start; see $servers_log" >&2; exit 1; }
echo "stand-in servers: web $web, game $game (log in $servers_log)" >&2

# The game's settings file, as the Settings screen writes it: only the two server keys change.
python3 - "$data/settings.json" "$web" "$game" <<'PY'
import json, os, sys
path, web, game = sys.argv[1:4]
# A fresh data folder is a fresh install: the game's own "setup begun, not finished" mark opens its first-start setup,
# where a settings file without it would read as a save from before the setup.
settings = {"setupDone": False}
if os.path.exists(path):
    try:
        with open(path, encoding="utf-8") as f:
            settings = json.load(f)
    except ValueError:
        settings = {}
    if not isinstance(settings, dict):
        settings = {}
settings["webServer"] = web
settings["gameServer"] = game
with open(path, "w", encoding="utf-8") as f:
    json.dump(settings, f, indent=2)
PY

dotnet "$here/example/Badlands.Start/bin/Debug/net10.0/Badlands.Start.dll" --data "$data"
