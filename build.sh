#!/bin/sh
# Builds the program, the trust API stand-in and the tests, then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/libwintrust.so stubs/wintrust.c
cp stubs/libwintrust.so stubs/libcrypt32.so
dotnet build tests/DotNet.NemesIIS.Hot.Fix.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs" mono "$runner" tests/bin/Release/net48/DotNet.NemesIIS.Hot.Fix.Tests.dll -noappdomain -parallel none -xml tests/bin/results.xml
# The summary line that CI reads.
sed -n 's/.*<assembly [^>]* passed="\([0-9]*\)" failed="\([0-9]*\)".*/\1 passed, \2 failed/p' tests/bin/results.xml
