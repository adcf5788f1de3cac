#!/bin/sh
# Starts the MC603 stand-in (a heat meter we don't have, answering KMP requests) behind a pseudo-terminal
# at the given link path, e.g. `stubs/MeterStandIn/start.sh /tmp/mc603`. Assumes the project is built.
# An optional second argument names another data file instead of meter.json.
set -e
if [ -z "$1" ]; then
    echo "usage: $0 LINK [DATAFILE]" >&2
    exit 2
fi
dir="$(cd "$(dirname "$0")" && pwd)"
dll="$dir/bin/Debug/net10.0/MeterStandIn.dll"
exec /usr/bin/socat pty,raw,echo=0,link="$1" EXEC:"dotnet $dll${2:+ $2}"
