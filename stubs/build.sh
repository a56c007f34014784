#!/usr/bin/env bash
# Builds the native stand-ins (see README, "Stand-ins") into stubs/bin, where the tests and the example take them.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -o bin/libgdi32.so gdi/gdi32.c -lgdiplus
gcc -shared -fPIC -O2 -o bin/libdralefen-uapi.so uapi/uapi.c
gcc -shared -fPIC -O2 -o bin/libric250r.so mars/ric250r.c
gcc -shared -fPIC -O2 -o bin/libptymodem.so serial/ptymodem.c -ldl
