#!/usr/bin/env bash
# Builds the program and the tests, then runs the tests under Mono (needs the services of
# stubs/services.sh running).
set -euo pipefail
cd "$(dirname "$0")/.."
# Forms under test need a display; the vision scripts need Debian's python3 (with cv2) first.
if [ -z "${DISPLAY:-}" ]; then
  pgrep -f "Xvfb :99" >/dev/null || (Xvfb :99 -screen 0 1366x768x24 >/dev/null 2>&1 &)
  export DISPLAY=:99
fi
export PATH=/usr/bin:$PATH
# Mono's WinForms reads the desktop colours through GTK 2 on its first window unless the session is
# KDE; OpenCV's native library brings GTK 3, and the two in one process abort it.
export DESKTOP_SESSION=KDE
dotnet build tests/BelreVex.Tests/BelreVex.Tests.csproj -c Debug -nologo -v q
out=tests/BelreVex.Tests/bin/Debug/net48
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48*/xunit.console.exe | head -1)
cp bin/Debug/net48/*.so bin/Debug/net48/SQLite.Interop.dll "$out"/ 2>/dev/null || true
set +e
(cd "$out" && mono "$runner" BelreVex.Tests.dll -parallel none -noshadow) | tee /tmp/belrevex-tests.log
rc=${PIPESTATUS[0]}
set -e
total=$(grep -oE 'Total: [0-9]+' /tmp/belrevex-tests.log | tail -1 | grep -oE '[0-9]+' || echo 0)
failed=$(( $(grep -oE 'Failed: [0-9]+' /tmp/belrevex-tests.log | tail -1 | grep -oE '[0-9]+' || echo 0) + $(grep -oE 'Errors: [0-9]+' /tmp/belrevex-tests.log | tail -1 | grep -oE '[0-9]+' || echo 0) ))
echo "$((total - failed)) passed, $failed failed"
# A runner that stops before its summary ran no complete suite.
[ "$total" -gt 0 ] || exit 1
exit $rc
