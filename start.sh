#!/bin/sh
# Builds the project and starts one of its programs under Xvfb:
#   ./start.sh updater                              the updater (CFUpdateInstaller)
#   ./start.sh datarows                             the typed data rows example (009)
#   ./start.sh host <assembly> <entry class> [args]  the example host with a plug-in; commands on stdin
# The frontend's data folder is $VALLEZA_APPDATA (default /tmp/valleza).
set -e
cd "$(dirname "$0")"
./install-deps.sh
dotnet build Valleza.sln -nologo -v quiet >&2
export MONO_IOMAP=all
export VALLEZA_APPDATA="${VALLEZA_APPDATA:-/tmp/valleza}"
[ -f "$VALLEZA_APPDATA/System/language.xml" ] || { mkdir -p "$VALLEZA_APPDATA/System"; cp examples/language.xml "$VALLEZA_APPDATA/System/"; }
case "$1" in
    updater) exec xvfb-run -a mono CFUpdateInstaller/bin/Debug/net48/CFUpdateInstaller.exe ;;
    datarows) exec mono examples/DataRows/bin/Debug/net48/DataRowsExample.exe ;;
    host) shift; exec xvfb-run -a mono examples/Host/bin/Debug/net48/ExampleHost.exe "$@" ;;
    *) echo "usage: $0 updater | datarows | host <assembly> <entry class> [args]" >&2; exit 2 ;;
esac
