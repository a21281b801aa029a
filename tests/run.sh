#!/bin/bash
# README test command: builds everything, starts the stand-ins (and their Xvfb), runs all tests with
# Mono, stops the stand-ins and prints "N passed, N failed".
cd "$(dirname "$0")/.."
ROOT=$PWD
# One run at a time on a machine: the stand-ins use fixed ports.
exec 9>/tmp/quameno-tests.lock && flock 9
dotnet build Quameno.sln -c Debug -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
env -u DISPLAY bash stubs/start.sh 9>&- || { echo "0 passed, 1 failed"; exit 1; }
. stubs/run/env.sh
RUNNER=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
mkdir -p tests/out
mono "$RUNNER" \
  tests/OnlineSzamla.Tests/bin/Debug/net48/OnlineSzamla.Tests.dll \
  tests/Quameno.Tests/bin/Debug/net48/Quameno.Tests.dll \
  -parallel none -xml tests/out/results.xml "$@"
RC=$?
bash stubs/stop.sh
python3 - "$RC" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    r = ET.parse("tests/out/results.xml").getroot()
    a = r.findall("assembly")
    total = sum(int(x.get("total", 0)) for x in a)
    failed = sum(int(x.get("failed", 0)) + int(x.get("errors", 0)) for x in a)
    skipped = sum(int(x.get("skipped", 0)) for x in a)
except Exception:
    total, failed, skipped = 1, 1, 0
if total == 0:
    failed = 1
print(f"{total - failed - skipped} passed, {failed} failed, {skipped} skipped")
sys.exit(0 if failed == 0 and sys.argv[1] == "0" else 1)
PY
