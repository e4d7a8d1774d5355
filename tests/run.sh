#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs every test under mono and Xvfb with
# a fresh HOME (the data file lives under it).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build BraraTra.slnx
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)"
test_home="$(mktemp -d)"
trap 'rm -rf "$test_home"' EXIT
HOME="$test_home" xvfb-run -a mono "$runner" tests/bin/Debug/net48/BraraTra.Tests.dll -noshadow -parallel none "$@"
