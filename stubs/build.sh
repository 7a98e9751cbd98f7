#!/usr/bin/env bash
# Builds every stand-in in stubs/ into the program's folder given as $1 (see README: Stand-ins).
set -euo pipefail
out="$(mkdir -p "$1" && cd "$1" && pwd)"
here="$(cd "$(dirname "$0")" && pwd)"
for s in game win32 obs; do bash "$here/$s/build.sh" "$out"; done
