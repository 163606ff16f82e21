#!/usr/bin/env bash
# Installs what is missing, builds the whole solution and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1 || ! command -v mono-service >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi

dotnet build MidanixPlus.sln -c Debug

export MONO_REGISTRY_PATH="$(mktemp -d)"
trap 'rm -rf "$MONO_REGISTRY_PATH"' EXIT
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -n 1)"
results="$MONO_REGISTRY_PATH/results.xml"
status=0
mono "$runner" tests/*/bin/Debug/net48/*.Tests.dll -parallel none -noappdomain -xml "$results" || status=$?
python3 - "$results" <<'PY'
import sys, xml.etree.ElementTree as ET
runs = ET.parse(sys.argv[1]).getroot().findall("assembly")
total = lambda key: sum(int(a.get(key, 0)) for a in runs)
print("tests: %d passed, %d failed" % (total("passed"), total("failed") + total("errors")))
PY
exit $status
