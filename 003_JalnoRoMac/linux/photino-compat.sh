#!/usr/bin/env bash
# Linux only. Photino.Native.so (linux-x64/arm64) asks for glibc 2.38 / GLIBCXX_3.4.31; Debian 12 has
# older ones. When the library's version needs are not met, this marks those needs weak, builds
# photino-compat.c beside it and makes the library load it. Usage: photino-compat.sh <output dir>
set -euo pipefail
case "$(uname -m)" in x86_64) rid=linux-x64 ;; aarch64) rid=linux-arm64 ;; *) exit 0 ;; esac
dir="$1/runtimes/$rid/native"
so="$dir/Photino.Native.so"
[ -f "$so" ] || exit 0
missing=$(ldd "$so" 2>&1 | sed -n "s/.*: version \`\([^']*\)' not found.*/\1/p" | sort -u)
[ -n "$missing" ] || exit 0
gcc -shared -fPIC -O2 -o "$dir/libphotino-compat.so" "$(dirname "$0")/photino-compat.c"
# readelf -V lists .gnu.version_r's file offset and each need's offset in it; vna_flags is 4 bytes in.
needs=$(readelf -V "$so" | sed -n '/\.gnu\.version_r/,$p')
base=$(sed -n 's/.*Offset: \(0x[0-9a-f]*\).*/\1/p' <<<"$needs" | head -1)
for v in $missing; do
  rel=$(awk -v v="$v" '$2 == "Name:" && $3 == v { sub(":", "", $1); print $1 }' <<<"$needs")
  printf '\x02' | dd of="$so" bs=1 seek=$((base + rel + 4)) conv=notrunc status=none   # VER_FLG_WEAK
done
patchelf --add-needed libphotino-compat.so "$so"
patchelf --set-rpath '$ORIGIN' "$so"
