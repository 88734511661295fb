#!/bin/sh
# Installs, only when missing, the Debian packages that the build, the tests and the runs need.
set -e
PACKAGES="mono-devel libmono-system-windows-forms4.0-cil libmono-system-drawing4.0-cil libmono-system-data4.0-cil libmono-system-xml4.0-cil libgdiplus xvfb xauth xdotool zip espeak-ng"
MISSING=""
for p in $PACKAGES; do
    dpkg -s "$p" >/dev/null 2>&1 || MISSING="$MISSING $p"
done
[ -z "$MISSING" ] && exit 0
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
export DEBIAN_FRONTEND=noninteractive
$SUDO apt-get install -y --no-install-recommends $MISSING || { $SUDO apt-get update && $SUDO apt-get install -y --no-install-recommends $MISSING; }
