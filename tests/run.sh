#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono with Xvfb, with a fresh home folder and
# registry so that no user.config, log or registration of the machine's is touched.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
HOME="$(mktemp -d)"
export HOME MONO_IOMAP=all MONO_REGISTRY_PATH="$HOME/registry"
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none -noappdomain "$@"
