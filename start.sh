#!/usr/bin/env bash
# Starts SottoVox under Mono with the Windows host stand-ins from stubs/ (see README): on the
# current DISPLAY, or under xvfb-run when there is none. Build first (README).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin/Debug/net48"
case "$(uname -m)" in
    aarch64|arm64) rid=linux-arm64 ;;
    *) rid=linux-x64 ;;
esac
# Mono takes UIAutomationClient/UIAutomationTypes from beside the exe; user32 and winmm from LD_LIBRARY_PATH.
cp "$here"/stubs/build/UIAutomationClient.dll "$here"/stubs/build/UIAutomationTypes.dll "$out"/
export LD_LIBRARY_PATH="$here/stubs/build:$out:$out/runtimes/$rid${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$out/SottoVox.exe"
fi
exec xvfb-run -a mono "$out/SottoVox.exe"
