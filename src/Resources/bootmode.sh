#!/bin/sh
# Stand-in for the sensor maker's script: puts sensor $1 into its bootloader: the sensor listens on ${AJS_PORT:-/dev/ttymxc}$1.
printf 'BOOT\r' > "${AJS_PORT:-/dev/ttymxc}$1" || exit 1
sleep 1
