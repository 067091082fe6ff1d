#!/usr/bin/env bash
# Builds the plug-in, the stand-ins, the example and the tests, then runs the tests under Mono
# in a virtual display (dialogs and the clipboard need one).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FacadeTools.sln -c Release
out=tests/FacadeTools.Tests/bin/Release/net48
xvfb-run -a mono "$out/runner/xunit.console.exe" "$out/FacadeTools.Tests.dll" -noshadow "$@"
