#!/bin/sh
# Builds the project and starts one of its programs under Xvfb:
#   ./start.sh updater          the updater (004_CFUpdateInstaller)
set -e
cd "$(dirname "$0")"
./install-deps.sh
dotnet build Valleza.sln -nologo -v quiet
export MONO_IOMAP=all
case "$1" in
    updater) exec xvfb-run -a mono 004_CFUpdateInstaller/bin/Debug/net48/CFUpdateInstaller.exe ;;
    *) echo "usage: $0 updater" >&2; exit 2 ;;
esac
