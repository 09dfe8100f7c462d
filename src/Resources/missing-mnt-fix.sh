#!/bin/sh
# Restores the missing entries under /mnt from the data archive; exits 0 on success.
tar -xzf /tmp/missing-mnt-data.tar.gz -C /mnt || exit 1
sync
exit 0
