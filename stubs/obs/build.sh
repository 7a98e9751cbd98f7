#!/bin/bash
# Installs the OBS WebSocket stand-in into OUT/stubs/obs (npm dependency ws, from package-lock.json).
# Run it there with: node OUT/stubs/obs/obs-stand-in.js [--host H] [--port P] [--password PW] [--output DIR]
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 OUT" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
dst=$(mkdir -p "$1/stubs/obs" && cd "$1/stubs/obs" && pwd)
[ "$dst" = "$here" ] || cp "$here/obs-stand-in.js" "$here/package.json" "$dst/"
if [ ! -f "$dst/node_modules/ws/package.json" ] || ! cmp -s "$here/package-lock.json" "$dst/node_modules/.package-lock.src"; then
  [ "$dst" = "$here" ] || cp "$here/package-lock.json" "$dst/"
  (cd "$dst" && npm ci --omit=dev --no-audit --no-fund --loglevel=error >/dev/null)
  cp "$here/package-lock.json" "$dst/node_modules/.package-lock.src"
fi
