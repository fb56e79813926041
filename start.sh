#!/usr/bin/env bash
# Starts the program with its stand-ins: the OBD adapter stand-in on loopback port 35000, given
# any adapter options (see stubs/ObdAdapter/Adapter.cs), the Bluetooth devices of
# stubs/BtDevices.txt, and Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src/FenraLor.csproj -nologo -v q "-clp:ErrorsOnly;NoSummary"
dotnet build stubs/ObdAdapter/ObdAdapter.csproj -nologo -v q "-clp:ErrorsOnly;NoSummary"
mono stubs/ObdAdapter/bin/Debug/net48/ObdAdapter.exe --port 35000 "$@" &
adapter=$!
trap 'kill $adapter 2>/dev/null' EXIT
export BT_DEVICES="${BT_DEVICES:-$PWD/stubs/BtDevices.txt}" LOGPIXELS="${LOGPIXELS:-120}"
if [ -n "${DISPLAY:-}" ]; then
	mono src/bin/Debug/net48/FenraLor.exe
else
	xvfb-run -a mono src/bin/Debug/net48/FenraLor.exe
fi
