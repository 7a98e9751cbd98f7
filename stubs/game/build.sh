#!/usr/bin/env bash
# Builds the game stand-ins into OUT (usage: stubs/game/build.sh OUT); idempotent. Needs gcc, libx11-dev, mono-devel.
#   OUT/stubs/steam/                      stand-in Steam folder: steamapps/libraryfolders.vdf, appmanifest_4115450.acf,
#     steamapps/common/ZALRELIA/ZALRELIA\platform\Win64/ZALRELIA.exe   the game stand-in (zalrelia.c), in a folder
#                                                                     whose name holds "\platform\"
#     steamapps/common/ZALRELIA/steam/ZALRELIA.exe                    symlink to it (what Steam and GameLocator use)
#   OUT/stubs/bin/explorer.exe            Explorer + steam:// stand-in (explorer.sh)
#   OUT/tools/PresentMon.exe              PresentMon stand-in (PresentMon.cs, compiled with mcs)
# and registers HKCU\Software\Valve\Steam SteamPath = OUT/stubs/steam in Mono's registry (~/.mono/registry).
set -euo pipefail
out="$(mkdir -p "$1" && cd "$1" && pwd)"
here="$(cd "$(dirname "$0")" && pwd)"
steam="$out/stubs/steam"
game="$steam/steamapps/common/ZALRELIA"
platform='ZALRELIA\platform\Win64'

mkdir -p "$out/stubs/bin" "$out/tools" "$game/steam" "$game/$platform"
gcc -O2 -Wall -o "$game/$platform/ZALRELIA.exe" "$here/zalrelia.c" -lX11 -lm
ln -sfn "../$platform/ZALRELIA.exe" "$game/steam/ZALRELIA.exe"
install -m 755 "$here/explorer.sh" "$out/stubs/bin/explorer.exe"
mcs -nologo -optimize -out:"$out/tools/PresentMon.exe" "$here/PresentMon.cs"

cat > "$steam/steamapps/libraryfolders.vdf" <<VDF
"libraryfolders"
{
	"0"
	{
		"path"		"$steam"
		"label"		""
		"contentid"		"0"
		"totalsize"		"0"
		"apps"
		{
			"4115450"		"0"
		}
	}
}
VDF
cat > "$steam/steamapps/appmanifest_4115450.acf" <<ACF
"AppState"
{
	"appid"		"4115450"
	"universe"		"1"
	"name"		"ZALRELIA (stand-in)"
	"StateFlags"		"4"
	"installdir"		"ZALRELIA"
	"SizeOnDisk"		"0"
	"buildid"		"0"
}
ACF

# Mono keeps HKCU in ~/.mono/registry; let Mono write the value itself.
tmp="$(mktemp -d)"; trap 'rm -rf "$tmp"' EXIT
cat > "$tmp/reg.cs" <<'CS'
class Reg { static void Main(string[] a) {
    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) k.SetValue("SteamPath", a[0]);
} }
CS
mcs -nologo -out:"$tmp/reg.exe" "$tmp/reg.cs"
mono "$tmp/reg.exe" "$steam"
echo "game stand-ins built into $out (SteamPath = $steam)"
