#!/usr/bin/env bash
# STAND-IN for the Windows host: runs DesktopGadget.HardwareProbe.exe as the real service
# DesktopGadgetHardware under Wine and the client example against it, then stops both.
# Usage: stubs/run-under-wine.sh [snapshots per session, default 3] [sessions, default 1]
# HARDWARE_FILE=path gives the hardware stand-in that file as its hardware.json (none: no hardware).
# WINE_WORK=dir is where the publishes and the Wine prefix go (default: obj/wine under the checkout).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
snapshots=${1:-3}
sessions=${2:-1}
work=$(mkdir -p "${WINE_WORK:-$root/obj/wine}" && cd "${WINE_WORK:-$root/obj/wine}" && pwd)
export WINEPREFIX=$work/prefix WINEDEBUG=-all

for project in DesktopGadget.HardwareProbe/DesktopGadget.HardwareProbe.csproj examples/HardwareClient/HardwareClient.csproj; do
  dotnet publish "$root/$project" -c Debug -r win-x64 --self-contained true -nologo -v q -clp:ErrorsOnly \
    -o "$work/$(basename "$project" .csproj)" >&2
done
service=$work/DesktopGadget.HardwareProbe
rm -f "$service/hardware.json"
if [ -n "${HARDWARE_FILE:-}" ]; then cp "$HARDWARE_FILE" "$service/hardware.json"; fi

wineserver -k </dev/null >/dev/null 2>&1 || true
rm -rf "$WINEPREFIX" && mkdir -p "$WINEPREFIX"
# The new prefix is booted to the end first: until then its service manager holds its database.
wineboot -i </dev/null >/dev/null 2>&1
wineserver -w
# Persistent, so the service outlives each wine command; ended on exit so nothing stays running.
wineserver -p </dev/null >/dev/null 2>&1
stop() {
  wine net stop DesktopGadgetHardware </dev/null >&2 || true
  # The service process is given time to end, so what it prints on the way out reaches wine.log.
  for _ in $(seq 20); do pgrep -f 'HardwareProbe.exe --service' >/dev/null || break; sleep 0.5; done
  wineserver -k </dev/null >/dev/null 2>&1 && wineserver -w || true
}
trap stop EXIT
# The Sensor Pack setup's part: the desktop user allowed to connect (Wine's user). This first
# command starts Wine's service manager, so what the service writes to stderr goes to wine.log.
wine reg add 'HKLM\SOFTWARE\DesktopGadget\HardwareService' /v AllowedUserSid /t REG_SZ \
  /d S-1-5-21-0-0-0-1000 /f </dev/null >/dev/null 2>"$work/wine.log"
exe="Z:${service//\//\\}\\DesktopGadget.HardwareProbe.exe"
wine sc create DesktopGadgetHardware binPath= "\"$exe\" --service" </dev/null >/dev/null 2>&1
wine net start DesktopGadgetHardware </dev/null >&2

for ((session = 1; session <= sessions; session++)); do
  wine "$work/HardwareClient/HardwareClient.exe" "$snapshots" </dev/null 2>&1 | tr -d '\r'
done
