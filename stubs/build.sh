#!/usr/bin/env bash
# Builds the stand-ins in this folder into $1 (default: .run/lib at the project root).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/../.run/lib}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/rawinput.c" -lX11 -lpthread
# HidInterop spells it User32.dll, and the HID parser's calls live in the same library.
ln -sf libuser32.so "$out/libUser32.so"
ln -sf libuser32.so "$out/libhid.so"
gcc -shared -fPIC -O2 -Wall -o "$out/libSimConnect.so" "$here/simconnect.c" -lX11 -lpthread
dotnet build -nologo -v q -c Release -o "$out/managed" "$here/managed/Microsoft.FlightSimulator.SimConnect.csproj" >/dev/null
