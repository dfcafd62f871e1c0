#!/bin/bash
# Builds every project and runs the xunit tests under mono inside Xvfb.
set -o pipefail
cd "$(dirname "$0")"
dotnet build tests/IxriVia.Tests.csproj -c Release -nologo -v q || exit 1
RUNNER="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$RUNNER" tests/bin/Release/net48/IxriVia.Tests.dll -parallel none -noshadow -noappdomain "$@"
