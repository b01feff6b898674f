#!/bin/sh
# Builds the Win32 stand-in for Mono on Linux: out/libbribetro-win32.so from win32.c, and
# out/mono.config, the stock Mono config (first argument, default /etc/mono/config) with maps of
# kernel32.dll, user32.dll and dwmapi.dll to that library added at its end, after the stock
# kernel32 block, so they take precedence. Run with MONO_CONFIG=out/mono.config.
set -e
here=$(cd "$(dirname "$0")" && pwd)
stock=${1:-/etc/mono/config}
out="$here/out"
lib="$out/libbribetro-win32.so"
mkdir -p "$out"
# Built beside the output and renamed into place, so two builds at once never leave half a file.
tmp="$out/.build.$$"
gcc -shared -fPIC -O2 -o "$tmp.so" "$here/win32.c"
mv -f "$tmp.so" "$lib"
{
    sed '/<\/configuration>/,$d' "$stock"
    for dll in kernel32 user32 dwmapi; do
        printf '\t<dllmap dll="i:%s.dll" target="%s" os="!windows"/>\n' "$dll" "$lib"
    done
    echo '</configuration>'
} > "$tmp.config"
mv -f "$tmp.config" "$out/mono.config"
