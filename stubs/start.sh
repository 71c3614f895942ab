#!/usr/bin/env bash
# Starts PribeTix as its users run it: builds it and the peer stand-ins if needed, gives Mono the
# registry key that Windows has, and runs it under Mono (inside xvfb-run when there is no display).
# PRIBETIX_DEVICE names the device stand-in's file; PRIBETIX_APPSERVER, when set, is written
# into the AppServerAddress application setting.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
bin="$root/src/bin/Debug/net48"
[ -f "$bin/PribeTix.exe" ] && [ -f "$root/stubs/Peers/bin/Debug/net48/Peers.exe" ] || dotnet build "$root/PribeTix.sln" >&2
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
if [ -n "${PRIBETIX_APPSERVER:-}" ]; then
  sed -i "/name=\"AppServerAddress\"/,/<\/value>/ s|<value>.*</value>|<value>$PRIBETIX_APPSERVER</value>|" "$bin/PribeTix.exe.config"
fi
if [ -n "${DISPLAY:-}" ]; then exec mono "$bin/PribeTix.exe" "$@"; else exec xvfb-run -a mono "$bin/PribeTix.exe" "$@"; fi
