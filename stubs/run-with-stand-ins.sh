#!/bin/sh
# Starts the program against the stand-ins, inside a private network namespace (run as root):
# the stand-in printer listens on 127.0.0.1:9100; type 127.0.0.1 in the picker, «Проверить»,
# then «Подключить». LastRemotePort's file goes to /tmp/welbefen-standin, not the real home.
set -e
cd "$(dirname "$0")/.."
dotnet build WelbeFen.sln
exec unshare -n sh -c '
  ip link set lo up
  dotnet stubs/StandInPrinter/bin/Debug/net10.0/StandInPrinter.dll --host 127.0.0.1 --port 9100 &
  sleep 1
  mkdir -p /tmp/welbefen-standin
  XDG_CONFIG_HOME=/tmp/welbefen-standin dotnet run --no-build --project src'
