#!/usr/bin/env bash
# explorer.exe stand-in: a plain stand-in for Windows Explorer together with the Steam client's steam:// URL
# handler, NOT the real programs. Installed as OUT/stubs/bin/explorer.exe (put on PATH by the start command).
#   explorer.exe steam://rungameid/<appid>             starts that app from the stand-in Steam library
#   explorer.exe steam://run/<appid>//<url-encoded args>/   the same, with the launch arguments
#   explorer.exe <folder> | /select,<file>              prints what Explorer would show
# The Steam folder is OUT/stubs/steam (next to this file's bin/ folder); libraries are that folder plus the
# "path" entries of its steamapps/libraryfolders.vdf; the game folder comes from appmanifest_<appid>.acf
# ("installdir"), and the exe started is the first <game folder>/steam/*.exe.
arg="$*"
arg="${arg#\"}"; arg="${arg%\"}"
steam="$(cd "$(dirname "$(readlink -f "$0")")/../steam" 2>/dev/null && pwd)"

launch() {   # appid, launch arguments (one string, already decoded)
    local id="$1" argstr="$2" lib dir exe
    local libs=("$steam")
    if [ -f "$steam/steamapps/libraryfolders.vdf" ]; then
        while IFS= read -r lib; do [ "$lib" != "$steam" ] && libs+=("$lib"); done < <(sed -n 's/^[[:space:]]*"path"[[:space:]]*"\(.*\)".*/\1/p' "$steam/steamapps/libraryfolders.vdf")
    fi
    for lib in "${libs[@]}"; do
        local acf="$lib/steamapps/appmanifest_$id.acf"
        [ -f "$acf" ] || continue
        dir="$lib/steamapps/common/$(sed -n 's/^[[:space:]]*"installdir"[[:space:]]*"\(.*\)".*/\1/p' "$acf" | head -n1)"
        exe="$(ls "$dir"/steam/*.exe 2>/dev/null | head -n1)"
        [ -n "$exe" ] && break
    done
    if [ -z "$exe" ]; then echo "Steam (stand-in): app $id is not installed in ${libs[*]}"; return 1; fi
    local args=()
    if [ -n "$argstr" ]; then mapfile -d '' args < <(printf '%s' "$argstr" | xargs printf '%s\0'); fi
    echo "Steam (stand-in): starting app $id: $exe ${args[*]}"
    (cd "$dir" && exec setsid "$exe" "${args[@]}" </dev/null >/dev/null 2>&1) &
}

case "$arg" in
    steam://rungameid/*)
        launch "${arg#steam://rungameid/}" "" ;;
    steam://run/*)
        rest="${arg#steam://run/}"
        id="${rest%%/*}"
        enc=""; [[ "$rest" == */* ]] && enc="${rest#*/}"; enc="${enc#/}"; enc="${enc%/}"
        launch "$id" "$(printf '%b' "${enc//%/\\x}")" ;;
    steam://*)
        echo "Steam (stand-in): ignoring $arg" ;;
    /select,*)
        f="${arg#/select,}"; f="${f#\"}"; f="${f%\"}"
        echo "Explorer (stand-in): folder $(dirname "$f") with $(basename "$f") selected" ;;
    "")
        echo "Explorer (stand-in): folder $HOME" ;;
    *)
        echo "Explorer (stand-in): folder $arg" ;;
esac
exit 0
