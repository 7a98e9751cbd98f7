#!/bin/bash
# Builds the user32.dll and xinput1_4.dll stand-ins into OUT/stubs/lib (put on LD_LIBRARY_PATH).
# usage: stubs/win32/build.sh OUT
set -e
[ -n "$1" ] || { echo "usage: $0 OUT" >&2; exit 2; }
here="$(cd "$(dirname "$0")" && pwd)"
lib="$1/stubs/lib"
mkdir -p "$lib"
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o "$lib/libuser32.so" "$here/user32.c" -lX11 -lXtst -lXi -lpthread -lm
gcc -O2 -Wall -shared -fPIC -fvisibility=hidden -o "$lib/libxinput1_4.so" "$here/xinput.c" -lpthread
