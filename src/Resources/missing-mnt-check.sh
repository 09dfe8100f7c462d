#!/bin/sh
# Exits 0 when every entry of the data archive is present under /mnt, 1 when one is missing.
for f in $(tar -tzf /tmp/missing-mnt-data.tar.gz); do
    [ -e "/mnt/$f" ] || exit 1
done
exit 0
