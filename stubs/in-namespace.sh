#!/bin/sh
# Runs a command inside a private network namespace (as root): loopback up, and a veth pair
# wf0 10.77.0.1/30 <-> wf1 10.77.0.2/30 for «Поиск» to scan. Nothing leaves the namespace.
exec unshare -n sh -c '
  ip link set lo up &&
  ip link add wf0 type veth peer name wf1 &&
  ip addr add 10.77.0.1/30 dev wf0 && ip addr add 10.77.0.2/30 dev wf1 &&
  ip link set wf0 up && ip link set wf1 up &&
  exec "$@"' sh "$@"
