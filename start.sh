#!/bin/sh
# Starts Display Tester under Mono, with the stand-in of the Windows functions from stubs/
# (libwin32stub.so, built and mapped in by the build).
# Options go to the program: --demo, --render-patterns DIR, --test-player DIR, --capture DIR,
# --capture-name NAME. It needs an X display ($DISPLAY); see the README for xvfb-run.
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/DisplayTester.csproj" -nologo -v q >/dev/null || exit 1
exec mono "$here/bin/Debug/net48/DisplayTester.exe" "$@"
