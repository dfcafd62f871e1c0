#!/bin/bash
# Builds every project and runs the xunit tests under mono inside Xvfb.
set -o pipefail
cd "$(dirname "$0")"
dotnet build tests/IxriVia.Tests.csproj -c Release -nologo -v q || exit 1
RUNNER="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$RUNNER" tests/bin/Release/net48/IxriVia.Tests.dll -parallel none -noshadow -noappdomain "$@" 2>&1 | tee "$log"
status=$?
# Now and then libgdiplus crashes mono while it finalizes the dialogs' fonts at shutdown, after the
# summary is out: the summary then stands.
if [ $status -ge 128 ] && grep -qE 'Total: [0-9]+, Errors: 0, Failed: 0' "$log"; then
    echo "(mono crashed at shutdown, after the run: exit status $status ignored)"
    status=0
fi
rm -f "$log"
exit $status
