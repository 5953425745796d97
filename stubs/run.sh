#!/usr/bin/env bash
# Builds the program, puts the USBTMC stand-in beside it and starts it with the stand-in's instruments
# (NFUSBTMC_STUB_DEVICES, default: stubs/devices.txt), from the folder that holds the configuration.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/002_FirmwareUpdater/FirmwareUpdater.csproj"
out=$root/002_FirmwareUpdater/bin/Debug/net48
bash "$root/stubs/build.sh" "$out"
export NFUSBTMC_STUB_DEVICES=$(realpath "${NFUSBTMC_STUB_DEVICES:-$root/stubs/devices.txt}")
cd "$out"
exec mono FirmwareUpdater.exe
