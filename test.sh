#!/bin/sh
# Builds everything (the program, the stand-in in stubs/ and the tests) and runs the tests on a
# virtual X display.
here=$(cd "$(dirname "$0")" && pwd)
exec xvfb-run -a -s "-screen 0 1920x1080x24" dotnet test "$here/tests/DisplayTester.Tests"
