#!/usr/bin/env bash
# Starts the fiscal server with its stand-ins: socat's pseudo-terminal pair whose one end is
# /dev/ttyUSB0 (the port in settings.xml), the register stand-in on the other end, the
# processing-centre stand-in with the credentials of settings.xml, then the host from its
# output folder (under Xvfb where there is no display). The stand-ins print here; the
# register's conditions are lines written to register-input in the host's output folder,
# e.g. echo "paper out" > FiscalHost/bin/Debug/net48/register-input
# Closing the main window, or Ctrl+C, ends the host and the stand-ins.
set -eu
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/libptymodem.so stubs/ptymodem.c -ldl
dotnet build FiscalServer.slnx -nologo -v q
out=FiscalHost/bin/Debug/net48
trap 'pkill -P $$' EXIT

rm -f /dev/ttyUSB0 "$out/register-pty" "$out/register-input"
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="$out/register-pty" &
while [ ! -e /dev/ttyUSB0 ] || [ ! -e "$out/register-pty" ]; do sleep 0.1; done
mkfifo "$out/register-input"
tail -f "$out/register-input" | mono stubs/RegisterStub/bin/Debug/net48/RegisterStub.exe \
    "$out/register-pty" 12345678 770123456789 1234567890 &
mono stubs/PingServiceStub/bin/Debug/net48/PingServiceStub.exe 1001 kiosk 827CCB0EEA8A706C4C34A16891F84E7B &
sleep 2

cd "$out"
if [ -n "${DISPLAY:-}" ]; then x=""; else x="xvfb-run -a"; fi
MONO_IOMAP=all LD_PRELOAD="$OLDPWD/stubs/libptymodem.so" $x mono FiscalHost.exe
