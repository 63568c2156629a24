#!/usr/bin/env bash
# Runs the live launcher on this machine against the stand-ins (stubs/): a stand-in build published
# into a store (examples/) served on 127.0.0.1, the server stand-in answering status queries for it.
# Everything lives under run/. The launcher is started with `dotnet run`, or $LAUNCHER when it is set.
#   ./run.sh                      store, server stand-in on build 1111…, then the launcher
#   ./run.sh publish COMMIT       publish a stand-in build of COMMIT and restart the server on it
#   ./run.sh launcher COMMIT      publish the launcher single-file at version 1.0.0+COMMIT into
#                                 run/launcher-COMMIT/ and put it on the store
#   ./run.sh stop                 stop the store and the server stand-in
set -euo pipefail
cd "$(dirname "$0")"
# STORE_PORT and SERVER_PORT move the store and the server stand-in to other loopback ports.
port=${STORE_PORT:-8470} game=${SERVER_PORT:-24872}
files=http://127.0.0.1:$port/
example=run/example/FileHostExample
mkdir -p run

stop() {
	for pid in run/*.pid; do
		[[ -f $pid ]] && kill "$(cat "$pid")" 2>/dev/null || true
		rm -f "$pid"
	done
}

publish() {
	[[ -x $example ]] || dotnet build examples/FileHostExample -o run/example -nologo -v q
	[[ -d run/build-$1 ]] || stubs/make-build.sh "$1" "run/build-$1"
	$example run/store publish "run/build-$1" live
	$example run/store directory $files $files "Local server=127.0.0.1:$game"
	[[ -f run/server.pid ]] && kill "$(cat run/server.pid)" 2>/dev/null || true
	"run/build-$1/core/server/foundersreach-server" $game $files 0 >run/server.log 2>&1 &
	echo $! >run/server.pid
}

case ${1-} in
stop) stop ;;
publish) publish "$2" ;;
launcher)
	case $(uname -m) in x86_64) rid=linux-x64 ;; *) rid=linux-arm64 ;; esac
	dotnet publish Ixritix.Launcher/FoundersReachLauncher.csproj -c Release -r $rid --self-contained false \
		-p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true \
		-p:InformationalVersion=1.0.0+$2 -p:IncludeSourceRevisionInInformationalVersion=false \
		-o "run/launcher-$2" -nologo -v q
	[[ -x $example ]] || dotnet build examples/FileHostExample -o run/example -nologo -v q
	$example run/store launcher "run/launcher-$2/FoundersReachLauncher" linux
	;;
"")
	[[ -f run/store.pid ]] && kill -0 "$(cat run/store.pid)" 2>/dev/null || {
		publish 1111111111111111111111111111111111111111
		$example run/store serve $port >run/store.log 2>&1 &
		echo $! >run/store.pid
	}
	export IXRITIX_DIRECTORY_URL=${files}directory.json IXRITIX_LAUNCHER_DATA=$PWD/run/data
	if [[ -n ${LAUNCHER-} ]]; then exec "$LAUNCHER"; fi
	exec dotnet run --project Ixritix.Launcher/FoundersReachLauncher.csproj
	;;
*) sed -n '2,11p' "$0"; exit 2 ;;
esac
