#!/usr/bin/env bash
# Builds the stand-in printer and the example, starts the stand-in on a free loopback port and runs
# the example against it; the stand-in writes the printed card to OUTDIR (default ./example-out).
set -euo pipefail
cd "$(dirname "$0")/.."
out="$(realpath -m "${1:-example-out}")"
mkdir -p "$out"
rm -f "$out/stand-in.log"
dotnet build -v q stubs/printer/PrinterStandIn.csproj >/dev/null
dotnet build -v q example/Example.csproj >/dev/null
mono stubs/printer/bin/Debug/net48/PrinterStandIn.exe 0 "$out" > "$out/stand-in.log" &
standin=$!
trap 'kill $standin' EXIT
until grep -qs '^listening' "$out/stand-in.log"; do sleep 0.2; done
mono example/bin/Debug/net48/Example.exe 127.0.0.1 "$(awk '/^listening/ {print $2}' "$out/stand-in.log")"
sleep 0.5
cat "$out/stand-in.log"
