#!/bin/sh
# Updates sensors 1..$2 to firmware version $1; with --force, also those already on $1.
# Writes its log to /tmp/fw.log, with one "ERROR#<sensor>" line per sensor that fails.
version=$1
count=$2
force=$3
log=/tmp/fw.log
: > $log
failed=0
i=1
while [ $i -le $count ]; do
    current=$(sh /tmp/fwv.sh $i)
    if [ "$current" = "$version" ] && [ "$force" != "--force" ]; then
        echo "sensor $i already on $version" >> $log
    else
        rev=$(sh /tmp/hwrev.sh $i)
        if sh /tmp/bootmode.sh $i && /tmp/blhost-linux-armv7l -p "${AJS_PORT:-/dev/ttymxc}$i" -- flash-image "/tmp/$version-$rev.hex" erase >> $log 2>&1; then
            echo "sensor $i updated from $current to $version ($rev)" >> $log
        else
            echo "ERROR#$i flashing /tmp/$version-$rev.hex" >> $log
            failed=1
        fi
    fi
    i=$((i + 1))
done
exit $failed
