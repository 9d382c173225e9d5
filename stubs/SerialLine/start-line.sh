#!/usr/bin/env bash
# Stand-in for a serial cable with a device on it: a socat pseudo-terminal pair whose host end is
# /dev/ttyS<n> (a name Mono lists as a serial port) and whose device end, /tmp/spflash-dev<n>, is
# opened by the device stand-in (build/DeviceStandIn.exe) playing the given boot protocol. The pid file
# /tmp/spflash-line<n>.pid holds socat's pid, then the stand-in's; when socat ends, the stand-in writes its image and ends.
# Usage: stubs/SerialLine/start-line.sh <n> [<protocol> <image-file> [device options]] (no protocol: nothing at the device end)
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
[ $# -eq 0 ] && exit 0
mono "$root/build/DeviceStandIn.exe" "$1" /tmp/spflash-dev$n "${@:2}" &
echo $! >> /tmp/spflash-line$n.pid
echo "Device stand-in '$1' is on port /dev/ttyS$n; close the line with: kill \$(head -1 /tmp/spflash-line$n.pid)"
