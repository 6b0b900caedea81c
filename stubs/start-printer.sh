#!/bin/sh
# Starts the stand-ins of stubs/ (run as root): cupsd with the queue "etykiety", whose backend
# (folder-backend) keeps every job as a file in $BRIDAVIA_PRINTER_DIR (default
# /tmp/bridavia-drukarka) and which is made the default printer, and libwinspool.drv.so, the
# spooler calls of winspool.drv for Mono, built into /usr/local/lib.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${BRIDAVIA_PRINTER_DIR:-/tmp/bridavia-drukarka}
mkdir -p "$dir"
chmod 1777 "$dir"
install -m 0755 "$here/folder-backend" /usr/lib/cups/backend/folder
gcc -shared -fPIC -O2 -o /usr/local/lib/libwinspool.drv.so "$here/libwinspool.c"
ldconfig
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r 2>/dev/null | grep -q 'is running'; do sleep 0.2; done
lpadmin -p etykiety -E -v "folder:$dir"
lpadmin -d etykiety
