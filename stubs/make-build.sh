#!/usr/bin/env bash
# Makes a stand-in build (stand-ins for the game's client and server, not the game) for one commit,
# in the layout FileHostStore.Publish reads:
#   stubs/make-build.sh COMMIT OUTDIR      COMMIT: 40 lowercase hex; OUTDIR: a new or empty folder
# linux/ and windows/: the client program (a copy of client/foundersreach-client), its .pck and a data
# folder with FoundersReach.Core.dll and FoundersReach.dll; core/server/foundersreach-server published
# single-file for this machine. The projects are built once into stubs/obj/ at version 1.0.0+<40 zeros>;
# every build folder is a copy with that version stamped to 1.0.0+COMMIT (same length, so it stays valid).
set -euo pipefail
commit=${1-} out=${2-}
[[ $commit =~ ^[0-9a-f]{40}$ && -n $out ]] || { echo "usage: $0 COMMIT OUTDIR (COMMIT: 40 lowercase hex)" >&2; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd) work=$(cd "$(dirname "$0")" && pwd)/obj/stand-in
template=$work/template
case $(uname -m) in x86_64) rid=linux-x64 ;; aarch64 | arm64) rid=linux-arm64 ;; *) echo "unsupported machine $(uname -m)" >&2; exit 1 ;; esac
mkdir -p "$work" "$out"
[[ -z $(ls -A "$out") ]] || { echo "$out is not empty" >&2; exit 1; }
# Test runs may call this at the same time: one at a time.
exec 9>"$work/.lock"
flock 9
if [[ ! -f $template/.done || -n $(find "$stubs/make-build.sh" "$stubs/server" "$stubs/data" "$stubs/../Ixritix.Distribution" -type f -newer "$template/.done" -not -path '*/bin/*' -not -path '*/obj/*' | head -1) ]]; then
	rm -rf "$template"
	dotnet() { command dotnet "$@" -c Release -nologo -nodeReuse:false --artifacts-path "$work/artifacts" -p:IncludeSourceRevisionInInformationalVersion=false -p:DebugType=none >"$work/build.log" 2>&1 9>&- || { cat "$work/build.log" >&2; exit 1; }; }
	for name in FoundersReach.Core FoundersReach; do
		dotnet build "$stubs/data/FoundersReach.csproj" -p:AssemblyName=$name -o "$template/$name"
	done
	dotnet publish "$stubs/server/foundersreach-server.csproj" -r $rid --self-contained false -p:PublishSingleFile=true -o "$template/server"
	touch "$template/.done"
fi
for client in linux/foundersreach.x86_64/data_FoundersReach_linuxbsd_x86_64 windows/FoundersReach.exe/data_FoundersReach_windows_x86_64; do
	IFS=/ read -r os program data <<<"$client"
	mkdir -p "$out/$os/$data"
	install -m 755 "$stubs/client/foundersreach-client" "$out/$os/$program"
	echo "stand-in game data" >"$out/$os/${program%.*}.pck"
	cp "$template/FoundersReach.Core/FoundersReach.Core.dll" "$template/FoundersReach/FoundersReach.dll" "$out/$os/$data/"
done
mkdir -p "$out/core/server"
install -m 755 "$template/server/foundersreach-server" "$out/core/server/"
python3 - "$commit" "$out"/*/data_*/*.dll "$out/core/server/foundersreach-server" <<'PY'
import sys
old, new = "1.0.0+" + "0" * 40, "1.0.0+" + sys.argv[1]
for path in sys.argv[2:]:
    with open(path, "r+b") as f:
        data = f.read()
        if old.encode() not in data: sys.exit("no version to stamp in " + path)
        f.seek(0)
        f.write(data.replace(old.encode(), new.encode()).replace(old.encode("utf-16-le"), new.encode("utf-16-le")))
PY
echo "$out"
