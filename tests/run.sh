#!/usr/bin/env bash
# Installs what is missing (Debian's mono-complete and xvfb), builds the program, its stand-ins and its tests,
# and runs the tests under Mono and Xvfb; the tests start the stand-in service themselves.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null
fi
# The installer carries the program's files, so it is built after src.
for project in src stubs/installer stubs/service tests; do dotnet build -nologo -v q "$project"; done
# The stand-in service's HTTPS certificate, which Mono is told to trust. Its subject is new each time, since
# cert-sync drops a certificate that replaces another of the same subject.
service=stubs/service/bin/Debug/net10.0
[ -f $service/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout $service/key.pem -out $service/cert.pem \
  -days 3650 -subj "/CN=localhost/O=stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost 2>/dev/null
cert-sync --user $service/cert.pem >/dev/null
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/PLATESPEC.Tests.dll
