#!/usr/bin/env bash
# Builds every part and runs the tests under Xvfb. The tests start socat, the register
# stand-in and the processing-centre stand-in themselves; the modem-line preload library lets
# Mono's SerialPort set DTR on the pseudo-terminal.
set -eu
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/libptymodem.so stubs/ptymodem.c -ldl
dotnet build FiscalServer.slnx -nologo -v q
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/libptymodem.so" timeout 1200 \
    xvfb-run -a dotnet test tests/FiscalServer.Tests --no-build
