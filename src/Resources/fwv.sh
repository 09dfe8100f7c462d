#!/bin/sh
# Stand-in for the sensor maker's script: prints the version that the bootloader of sensor $1 reports.
/tmp/blhost-linux-armv7l -p "${AJS_PORT:-/dev/ttymxc}$1" -- get-property 1 | sed -n 's/.*Response word 1 = \([0-9]*\).*/\1/p'
