#!/usr/bin/env bash
# Installs, as root, what stands in for Windows on Linux: Mono for the net48 build, CUPS with a raw
# RestoThermal queue for the print queue, Xvfb for a display, and the winspool.drv stand-in built
# from stubs/winspool.c. Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-complete cups libcups2-dev xvfb xauth gcc"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi
running() { lpstat -r 2>/dev/null | grep -qx "scheduler is running"; }
if ! running; then
    cupsd
    for i in $(seq 50); do running && break; sleep 0.2; done
fi
lpstat -p RestoThermal >/dev/null 2>&1 || lpadmin -p RestoThermal -E -v file:///dev/null -m raw
gcc -shared -fPIC -Wall -o libwinspool.drv.so winspool.c -lcups
