#!/usr/bin/env bash
# Stand-in for a serial cable with a device on it: a socat pseudo-terminal pair whose host end is
# /dev/ttyS<n> (a name Mono lists as a serial port) and whose device end, /tmp/spflash-dev<n>, is
# opened by the device stand-in (build/DeviceStandIn.exe) playing the given boot protocol.
# Usage: stubs/SerialLine/start-line.sh <n> <protocol> <image-file> [device options]
# Programs that open the port run with LD_PRELOAD=build/libptyshim.so (see README.md).
set -e
root=$(cd "$(dirname "$0")/../.." && pwd)
n=$1
shift
rm -f /dev/ttyS$n /tmp/spflash-dev$n
socat pty,raw,echo=0,link=/dev/ttyS$n pty,raw,echo=0,link=/tmp/spflash-dev$n &
echo $! > /tmp/spflash-line$n.pid
for i in $(seq 50); do
	[ -e /dev/ttyS$n ] && [ -e /tmp/spflash-dev$n ] && break
	sleep 0.1
done
mono "$root/build/DeviceStandIn.exe" "$1" /tmp/spflash-dev$n "${@:2}" &
echo $! >> /tmp/spflash-line$n.pid
echo "Device stand-in '$1' is on port /dev/ttyS$n; stop it with: kill \$(cat /tmp/spflash-line$n.pid)"
