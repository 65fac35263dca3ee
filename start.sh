#!/bin/sh
# Starts the program under Mono in the working directory (it stands for the Windows folder), with
# the stand-ins in stubs/ on PATH and LD_LIBRARY_PATH. Arguments go to the program: --lang=en or
# --lang=zh, else the system UI culture decides.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here/stubs:$PATH" LD_LIBRARY_PATH="$here/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec mono "$here/src/bin/Release/net48/DotNet.NemesIIS.Hot.Fix.exe" "$@"
