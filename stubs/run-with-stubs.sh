#!/usr/bin/env bash
# Stands in for the outside world of a CyleTix run: builds and starts the stand-in servers
# (stubs/servers: definitions feed, app update feed, licensing and trial APIs that always refuse,
# threat-cloud lookup, crash-report receiver) and the shield stand-in (stubs/shield), exports the
# settings that point the app at them (and CYLETIX_PAVSCAN at stubs/pavscan/pavscan), runs the
# command given as arguments, and stops the stand-ins when it ends.
# Usage: stubs/run-with-stubs.sh COMMAND [ARGS...]
#   e.g. stubs/run-with-stubs.sh dotnet run --project CyleTix.Desktop
# STUBS_PORT: HTTP port (default 8470; HTTPS on STUBS_PORT+1).
# STUBS_SHIELD_WATCH: the folder the shield stand-in watches (default $HOME/Downloads).
# The run's stand-in files (logs, crash reports, shield status and events) go to a new folder
# /tmp/cyletix-stubs.XXXXXX, named on start.
set -euo pipefail
[ $# -gt 0 ] || { echo "usage: $0 COMMAND [ARGS...]" >&2; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd)
port=${STUBS_PORT:-8470}
watch=${STUBS_SHIELD_WATCH:-$HOME/Downloads}
run=$(mktemp -d /tmp/cyletix-stubs.XXXXXX)

for project in servers/StubServers.csproj shield/Shield.csproj; do
    dotnet build -nologo -v q "$stubs/$project" >"$run/build.log" 2>&1 || { cat "$run/build.log" >&2; exit 1; }
done

pids=()
stop() { for p in "${pids[@]}"; do kill -TERM "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 130' INT TERM

dotnet "$stubs/servers/bin/Debug/net10.0/cyletix-stub-servers.dll" "$port" --crash-dir "$run/crash-reports" >"$run/servers.log" 2>&1 &
pids+=($!)
for _ in $(seq 150); do
    grep -q '^# ready' "$run/servers.log" && break
    kill -0 "${pids[0]}" 2>/dev/null || break
    sleep 0.2
done
grep -q '^# ready' "$run/servers.log" || { echo "the stand-in servers did not start:" >&2; cat "$run/servers.log" >&2; exit 1; }
eval "$(grep '^export ' "$run/servers.log")"

export CYLETIX_SHIELD_STATUS="$run/shield.json"
export CYLETIX_SHIELD_EVENTS="$run/shield-events.jsonl"
mkdir -p "$watch"
dotnet "$stubs/shield/bin/Debug/net10.0/cyletix-shield-standin.dll" --list "$stubs/servers/defs/malware.txt" "$watch" >"$run/shield.log" 2>&1 &
pids+=($!)

export CYLETIX_PAVSCAN="$stubs/pavscan/pavscan"
{
    echo "# stand-ins up; their files are in $run"
    grep '^export ' "$run/servers.log"
    echo "export CYLETIX_SHIELD_STATUS='$CYLETIX_SHIELD_STATUS'"
    echo "export CYLETIX_SHIELD_EVENTS='$CYLETIX_SHIELD_EVENTS'"
    echo "export CYLETIX_PAVSCAN='$CYLETIX_PAVSCAN'"
} >&2

set +e
"$@"
rc=$?
exit $rc
