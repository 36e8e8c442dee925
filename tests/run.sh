#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete and xvfb), builds the program and its tests, and runs
# the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null
fi
for project in src tests; do dotnet build -nologo -v q "$project"; done
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/PLATESPEC.Tests.dll
