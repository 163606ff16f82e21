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
mono "$runner" tests/*/bin/Debug/net48/*.Tests.dll -parallel none
