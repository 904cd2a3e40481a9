#!/bin/bash
# Compila todo y corre todas las pruebas, bajo Xvfb y con los sustitutos de stubs/.
set -e
cd "$(dirname "$0")/.."
dotnet build tests -nologo -v q
gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c
datos=$(mktemp -d)
xvfb-run -a -s "-screen 0 1920x1080x24" env HOME="$datos" XDG_DATA_HOME="$datos/datos" PATH="$PWD/stubs:$PATH" \
  LD_PRELOAD="$PWD/stubs/kernel32.so" mono tests/bin/Debug/net48/xunit.console.exe tests/bin/Debug/net48/Pruebas.dll -parallel none -noappdomain
