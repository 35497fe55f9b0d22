#!/usr/bin/env bash
# Builds the tests, starts the MongoDB stand-in, slapd and aiosmtpd on 127.0.0.1 and runs the
# tests under Mono with xunit.console; stops what it started when it ends.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/tests/BackEndTemplate.Tests.csproj" -nologo -v q
source "$root/stubs/services.sh"
cd "$root/tests/bin/Debug/net48"
status=0
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" BackEndTemplate.Tests.dll -noshadow -xml "$RUN_DIR/tests.xml" "$@" || status=$?
sed -n '/<assembly /s/.* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' "$RUN_DIR/tests.xml"
exit $status
