#!/bin/sh
# Makes small stand-in disc images for the setup page (the real disc can't be had here), with
# Debian's genisoimage (apt-get install genisoimage):
#   OUT/usa.iso    the USA disc: SYSTEM.CNF boots cdrom0:\SLUS_206.39;1 (passes the check)
#   OUT/other.iso  another game's disc (SLES_999.99: refused)
#   OUT/usa.chd    only a CHD header (passes the launcher's check; the setup stand-in refuses it)
# usage: make-disc.sh OUT [DISC_FILES]   DISC_FILES: a folder whose files go on usa.iso
#        (the stand-in game folder's files/game); without it, a placeholder SLUS_206.39.
set -e
out=$1; files=$2
[ -n "$out" ] || { echo "usage: $0 OUT [DISC_FILES]" >&2; exit 2; }
mkdir -p "$out"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
disc() { # name serial
    mkdir -p "$tmp/$1"
    printf 'BOOT2 = cdrom0:\\%s;1\r\nVER = 1.00\r\nVMODE = NTSC\r\n' "$2" > "$tmp/$1/SYSTEM.CNF"
}
disc usa SLUS_206.39
if [ -n "$files" ]; then
    (cd "$files" && find . -path ./mc0 -prune -o -path ./standard -prune -o -type f -print) | while read -r f; do
        mkdir -p "$tmp/usa/$(dirname "$f")"; cp "$files/$f" "$tmp/usa/$f"
    done
else
    printf '\177ELF stand-in for the game program' > "$tmp/usa/SLUS_206.39"
fi
disc other SLES_999.99
printf '\177ELF another game' > "$tmp/other/SLES_999.99"
genisoimage -quiet -iso-level 2 -V DEFJAM -o "$out/usa.iso" "$tmp/usa"
genisoimage -quiet -iso-level 2 -V OTHER -o "$out/other.iso" "$tmp/other"
printf 'MComprHD' > "$out/usa.chd"
echo "made $out/usa.iso, $out/other.iso, $out/usa.chd"
