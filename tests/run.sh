#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under Mono (needs the services of
# stubs/services.sh running).
set -euo pipefail
cd "$(dirname "$0")/.."
# Forms under test need a display; the vision scripts need Debian's python3 (with cv2) first.
# -noreset: a server that resets when its last client leaves refuses the next class's first
# connection for a moment, and Mono's WinForms fails for the whole process after that.
ensure_x() {
  pgrep -f "^Xvfb :99" >/dev/null && return
  rm -f /tmp/.X99-lock /tmp/.X11-unix/X99   # left by a server that died
  (Xvfb :99 -screen 0 1366x768x24 -noreset >/dev/null 2>&1 &)
  for i in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
}
own_x=""
if [ -z "${DISPLAY:-}" ]; then
  own_x=1; ensure_x
  export DISPLAY=:99
fi
export PATH=/usr/bin:$PATH
# Mono's file dialogs open in the folder that ~/.mono/mwf_config remembers from the last run; when
# that folder is gone (an earlier clone), Open refuses a typed path with a "does not exist" message
# box that no test answers, so each run starts without it.
rm -f "$HOME/.mono/mwf_config"
# Mono's WinForms reads the desktop colours through GTK 2 on its first window unless the session is
# KDE; OpenCV's native library brings GTK 3, and the two in one process abort it.
export DESKTOP_SESSION=KDE
# Lets Mono open the serial stand-ins' pseudo-terminals as serial ports (stubs/devices/start.sh).
preload=""
[ -f bin/stubs/ptyserial.so ] && preload=$PWD/bin/stubs/ptyserial.so
dotnet build tests/BelreVex.Tests/BelreVex.Tests.csproj -c Debug -nologo -v q
out=tests/BelreVex.Tests/bin/Debug/net48
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48*/xunit.console.exe | head -1)
cp bin/Debug/net48/*.so bin/Debug/net48/SQLite.Interop.dll "$out"/ 2>/dev/null || true
# One Mono process per test class: the program keeps its station settings in static fields, and a
# class that hangs on a modal window fails on its own time limit instead of stopping the run.
classes=$(grep -hoE "public (sealed )?class [A-Za-z]*Tests\b" tests/BelreVex.Tests/*.cs | awk '{print $NF}' | sort)
: > /tmp/belrevex-tests.log
total=0; failed=0; rc=0
for c in $classes; do
  # Each class finds its display up, even if the server went away during the one before.
  [ -z "$own_x" ] || ensure_x
  set +e
  (cd "$out" && LD_PRELOAD=$preload timeout 900 mono "$runner" BelreVex.Tests.dll -class "BelreVex.Tests.$c" -parallel none -noshadow) > /tmp/belrevex-class.log 2>&1
  r=$?
  set -e
  cat /tmp/belrevex-class.log >> /tmp/belrevex-tests.log
  n=$(grep -oE 'Total: [0-9]+' /tmp/belrevex-class.log | tail -1 | grep -oE '[0-9]+' || echo 0)
  f=$(( $(grep -oE 'Failed: [0-9]+' /tmp/belrevex-class.log | tail -1 | grep -oE '[0-9]+' || echo 0) + $(grep -oE 'Errors: [0-9]+' /tmp/belrevex-class.log | tail -1 | grep -oE '[0-9]+' || echo 0) ))
  # A class whose runner stopped before its summary (a crash or the time limit) counts as failed.
  if [ "$n" -eq 0 ] || [ "$r" -ne 0 ]; then rc=1; fi
  [ "$n" -gt 0 ] || { n=1; f=1; }
  grep -E -A6 "\[FAIL\]" /tmp/belrevex-class.log || true
  echo "$c: $((n - f)) passed, $f failed"
  total=$((total + n)); failed=$((failed + f))
done
echo "$((total - failed)) passed, $failed failed"
exit $rc
