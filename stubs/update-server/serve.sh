#!/bin/sh
# Stand-in for the update server: builds a sample release in stubs/update-server/www (a base
# package with the game stand-in and a data file, a patch that changes the data file, and
# patch-data/latest.json listing both with their SHA-256 and size), then serves that folder on
# 127.0.0.1 at the port src/patcher-config.json names.
set -e
here=$(cd "$(dirname "$0")" && pwd)
www=$here/www; build=$(mktemp -d)
port=$(python3 -c 'import json, sys, urllib.parse; print(urllib.parse.urlparse(json.load(open(sys.argv[1]))["base_url"]).port)' "$here/../../src/patcher-config.json")
rm -rf "$www"; mkdir -p "$www/patch-data" "$www/packages" "$build/base/data" "$build/patch/data"
mcs -out:"$build/base/Omicron.exe" "$here/../game/Game.cs"
echo "Act I, chapter 1" > "$build/base/data/world.txt"
echo "Act I, chapter 2" > "$build/patch/data/world.txt"
package() { # version, folder: zips the folder and prints its manifest entry
  (cd "$build/$2" && python3 -m zipfile -c "$www/packages/$1.zip" *)
  printf '{"version": "%s", "archive_url": "packages/%s.zip", "archive_sha256": "%s", "archive_size": %s}' \
    "$1" "$1" "$(sha256sum "$www/packages/$1.zip" | cut -d' ' -f1)" "$(stat -c %s "$www/packages/$1.zip")"
}
printf '{"version": "1.1", "base": %s, "patches": [%s]}\n' "$(package 1.0 base)" "$(package 1.1 patch)" > "$www/patch-data/latest.json"
rm -rf "$build"
echo "Serving release 1.1 on http://127.0.0.1:$port/"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
