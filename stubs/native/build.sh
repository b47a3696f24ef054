#!/usr/bin/env bash
# Builds the Windows API stand-in (see README) into $1 and writes a MONO_CONFIG copy there that
# sends gdi32.dll to it instead of libgdiplus.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?output folder}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/user32.c" -lX11 -lpthread /usr/lib/libgdiplus.so
gcc -shared -fPIC -O2 -Wall -o "$out/libstandin-gdi32.so" "$here/gdi32.c" -L"$out" -luser32 -Wl,-rpath,'$ORIGIN' /usr/lib/libgdiplus.so
gcc -shared -fPIC -O2 -Wall -o "$out/libkernel32.so" "$here/kernel32.c"
sed 's#dll="gdi32\(\.dll\)\?" target="[^"]*"#dll="gdi32\1" target="'"$out"'/libstandin-gdi32.so"#' /etc/mono/config > "$out/mono.config"
