#!/usr/bin/env bash
# Builds the solution and the pty shim, then runs the tests under Mono. The device tests link
# ptys into /dev (as root) and start the device stand-in behind socat.
set -euo pipefail
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
dotnet build Cyvotro.slnx
set +e
LD_PRELOAD="$PWD/stubs/ptyshim/ptyshim.so" dotnet test tests/Suite.Tests --no-build | tee /tmp/suite-tests.log
rc=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/suite-tests.log
exit $rc
