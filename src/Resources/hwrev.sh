#!/bin/sh
# Stand-in for the sensor maker's script: prints the hardware revision of sensor $1 (32 or 48),
# which picks its hex file; a sensor whose revision file is missing counts as 32.
cat "/mnt/ajs$1.rev" 2>/dev/null || echo 32
