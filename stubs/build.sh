#!/usr/bin/env bash
# Builds the USBTMC stand-in (nfusbtmc_stub.c) into the folder given, beside FGCommunication.dll,
# with the dllmap that sends FGCommunication's kernel32.dll and setupapi.dll calls to it.
set -euo pipefail
out=${1:?usage: build.sh OUTPUT_FOLDER}
gcc -O2 -Wall -shared -fPIC -o "$out/libnfusbtmc_stub.so" "$(dirname "$0")/nfusbtmc_stub.c" -lpthread
cat > "$out/FGCommunication.dll.config" <<'XML'
<configuration>
  <dllmap dll="kernel32.dll" target="libnfusbtmc_stub.so"/>
  <dllmap dll="setupapi.dll" target="libnfusbtmc_stub.so"/>
</configuration>
XML
