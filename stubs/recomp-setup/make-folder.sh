#!/bin/sh
# Lays out ROOT as an installed copy of the recomp for the settings program (VENDETTA_ROOT=ROOT):
# files/ with this setup stand-in as files/setup, the release's manifest (version 0.1.0) and its
# source notices. An empty install: the settings program opens on the setup page.
# With "built", the game is set up as after a setup: the disc's files in files/game (kept when
# the stand-in game generator put them there already, else a placeholder SLUS_206.39 and save),
# then this setup stand-in is run on them, which puts the game stand-in in place; and two projects
# as the mod kit leaves them: "Sample" (one mod) and "Needs fixing" (a missing mod, a wrestler and
# an arena the game doesn't have).
# usage: make-folder.sh ROOT [built]
set -e
root=$1
[ -n "$root" ] || { echo "usage: $0 ROOT [built]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$root/files/source"
ln -sfn "$here/setup" "$root/files/setup"
cd "$root"
printf 'Def Jam Vendetta Recompiled: GNU GPL version 3 (stand-in text)\n' > files/source/LICENSE
printf 'PS2Recomp (GPL), paraLLEl-GS (LGPL): stand-in text\n' > files/source/THIRD-PARTY-NOTICES.txt
printf 'Def Jam Vendetta Recompiled 0.1.0\n' > files/source/README.txt
{
    echo "# Def Jam Vendetta Recompiled 0.1.0"
    for f in files/source/LICENSE files/source/THIRD-PARTY-NOTICES.txt files/source/README.txt; do
        echo "$(sha256sum "$f" | cut -d' ' -f1) $(stat -c %s "$f") $f"
    done
} > files/release-manifest.txt
if [ "$2" = built ]; then
    if [ ! -f files/game/SLUS_206.39 ]; then
        mkdir -p files/game/mc0/BASLUS-20639GAMEDATA
        printf '\177ELF stand-in for the game program' > files/game/SLUS_206.39
        printf 'a stand-in save' > files/game/mc0/BASLUS-20639GAMEDATA/BASLUS-20639GAMEDATA
    fi
    (cd files && STUB_SETUP_SECONDS=0 STUB_SETUP_FAIL= ./setup > /dev/null)
    mod() { # project folder json
        mkdir -p "files/projects/$1/mods/$2/manny"
        printf '%s\n' "$3" > "files/projects/$1/mods/$2/mod.json"
        printf '{ "profile": { "name": "Manny (stand-in)" } }\n' > "files/projects/$1/mods/$2/manny/wrestler.json"
    }
    mod Sample sample-mod '{ "name": "Sample mod", "id": "stand-in.sample", "version": "1.0", "replace": { "wrestlers": { "MANNY": "manny" } } }'
    printf '{ "name": "Sample", "mods": [ "sample-mod" ] }\n' > files/projects/Sample/project.json
    mod "Needs fixing" odd-mod '{ "name": "Odd mod", "version": "2", "replace": { "wrestlers": { "NOBODY": "manny" }, "arenas": { "The Moon": "moon" } } }'
    printf '{ "name": "Needs fixing", "mods": [ "odd-mod", "Missing mod" ] }\n' > "files/projects/Needs fixing/project.json"
fi
echo "made $root${2:+ ($2)}"
