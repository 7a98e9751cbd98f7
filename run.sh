#!/usr/bin/env bash
# Starts GalriTix under Mono on an X display, with the stand-ins from stubs/ (build them first with build.sh):
# explorer.exe (Steam/Explorer) on PATH, libuser32.so and libxinput1_4.so on LD_LIBRARY_PATH, PresentMon at
# out/tools/PresentMon.exe (Setup's default path) and the OBS stand-in on 127.0.0.1:4455 (OBS_PASSWORD sets its password).
# Without DISPLAY it starts Xvfb on :99.
set -euo pipefail
out="$(cd "$(dirname "$0")" && pwd)/out"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 &
  sleep 1
  echo "Xvfb started on $DISPLAY"
fi
node "$out/stubs/obs/obs-stand-in.js" --port 4455 ${OBS_PASSWORD:+--password "$OBS_PASSWORD"} &
obs=$!
trap 'kill $obs 2>/dev/null' EXIT
cd "$out"
PATH="$out/stubs/bin:$PATH" LD_LIBRARY_PATH="$out/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all mono GalriTix.exe
