#!/bin/sh
# Starts the program against the stand-ins, inside a private network namespace (run as root).
# The stand-in printer listens on 127.0.0.1:9100; socat bridges it to a pty, /tmp/welbefen-usb0,
# which the driver's replacement (libEzio64.so) lists as a USB printer through EZIO64_USB, so the
# program opens connected through the driver. Typing 127.0.0.1 in the picker reaches the same
# printer over TCP. LastRemotePort's file goes to /tmp/welbefen-standin, not the real home.
set -e
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/libEzio64.so stubs/ezio64.c
dotnet build WelbeFen.sln
exec stubs/in-namespace.sh sh -c '
  dotnet stubs/StandInPrinter/bin/Debug/net10.0/StandInPrinter.dll --host 127.0.0.1 --port 9100 &
  sleep 1
  socat PTY,link=/tmp/welbefen-usb0,raw,echo=0 TCP:127.0.0.1:9100 &
  sleep 0.5
  mkdir -p /tmp/welbefen-standin
  XDG_CONFIG_HOME=/tmp/welbefen-standin EZIO64_USB=/tmp/welbefen-usb0 LD_LIBRARY_PATH=$PWD/stubs \
    dotnet run --no-build --project src'
