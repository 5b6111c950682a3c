#!/usr/bin/env bash
# Stand-in for the update server (not the real one): zips a folder into the layout the updaters
# and the main program ask for, and serves it on 127.0.0.1 with Python's http.server.
#   <server>/latest/app-full.zip        <server>/versions/v<version>/app-full.zip
#   <server>/api/latest                 {"version": ..., "package": "app-full.zip", ...}
# Usage: stubs/UpdateServer/serve.sh <folder-with-new-version> <version> [port, default 8080]
set -euo pipefail
src=$(cd "$1" && pwd); version=${2#v}; port=${3:-8080}
root=$(mktemp -d)
mkdir -p "$root/latest" "$root/versions/v$version" "$root/api"
python3 -c 'import shutil, sys; shutil.make_archive(sys.argv[1], "zip", sys.argv[2])' "$root/latest/app-full" "$src"
cp "$root/latest/app-full.zip" "$root/versions/v$version/app-full.zip"
size=$(stat -c %s "$root/latest/app-full.zip")
sum=$(sha256sum "$root/latest/app-full.zip" | cut -d' ' -f1)
printf '{"version": "%s", "package": "app-full.zip", "size": %s, "checksum": "sha256:%s", "releaseDate": "%s"}\n' \
  "$version" "$size" "$sum" "$(date +%F)" > "$root/api/latest"
echo "Serving $src as v$version on http://127.0.0.1:$port (from $root)"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
