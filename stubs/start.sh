#!/usr/bin/env bash
# Start command: runs the updater against the stand-ins of this folder (the upgrade service
# UpgradeService, the updated program EVMETOR.Client) in a fresh install folder.
# Usage: bash stubs/start.sh client|makeout
set -euo pipefail
case "${1:-}" in
    client) exe=EVMETOR.Client.exe; config=EVMETOR.Client.xml ;;
    makeout) exe=EVMETOR.MakeOut.exe; config=EVMETOR.MakeOut.xml ;;
    *) echo "usage: bash stubs/start.sh client|makeout" >&2; exit 2 ;;
esac
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
dotnet build >/dev/null

install="$root/stubs/install/$1"
rm -rf "$install"
mkdir -p "$install/Data"
cp src/bin/Debug/net48/* "$install/"
cp stubs/EVMETOR.Client/bin/Debug/net48/EVMETOR.Client.exe "$install/$exe"
cp "stubs/EVMETOR.Client/Data/$config" "$install/Data/"

export MONO_IOMAP=all
mono stubs/UpgradeService/bin/Debug/net48/UpgradeService.exe stubs/releases 8100 &
service=$!
trap 'kill $service 2>/dev/null || true' EXIT
sleep 1

echo "install folder: $install"
cd "$install"
if [ -n "${DISPLAY:-}" ]; then
    mono EVMETOR.DownLoad.exe
else
    xvfb-run -a mono EVMETOR.DownLoad.exe
fi
