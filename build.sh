#!/bin/bash
# ./build.sh test  - restore, build everything, run the xunit tests under Xvfb
# ./build.sh start [--seasonal-offline] - build, start the stand-in server (stopped when the client exits), then the client
set -e
cd "$(dirname "$0")"
NUGET=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: //')
user32() { for d in "$@"; do mkdir -p "$d" && gcc -shared -fPIC -O2 -o "$d/libuser32.so" stubs/user32/user32.c; done; }
case "$1" in
  test)
    dotnet build tests/Client.Tests -nologo -v q
    user32 src/Client/bin/Debug tests/Client.Tests/bin/Debug
    xvfb-run -a mono "$NUGET/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/Client.Tests/bin/Debug/Client.Tests.dll -noappdomain ;;
  start)
    dotnet build stubs/Server -nologo -v q
    dotnet build src/Client -nologo -v q
    user32 src/Client/bin/Debug
    mono stubs/Server/bin/Debug/Server.exe "${@:2}" & SERVER=$!
    trap 'kill $SERVER' EXIT
    sleep 1
    mono src/Client/bin/Debug/Client.exe ;;
  *) echo "usage: ./build.sh test|start"; exit 2 ;;
esac
