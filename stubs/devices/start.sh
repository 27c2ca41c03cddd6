#!/usr/bin/env bash
# Builds bin/stubs/ptyserial.so (see ptyserial.c): LD_PRELOAD it into Mono so System.IO.Ports can open
# the pseudo-terminals of the serial stand-ins (fx3g_plc.py, ch340_line.py). The device stand-ins
# themselves are started by a run as needed (usage line at the top of each .py). Idempotent.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../../bin/stubs/ptyserial.so"
mkdir -p "$(dirname "$out")"
if [ ! -f "$out" ] || [ "$here/ptyserial.c" -nt "$out" ]; then
  gcc -shared -fPIC -O2 -o "$out" "$here/ptyserial.c" -ldl
fi
