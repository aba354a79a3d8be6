#!/usr/bin/env bash
# Stand-in for the update server, which is not part of this project. Usage:
#   serve.sh RELEASE CLIENT_FOLDER [PORT]
# Zips CLIENT_FOLDER, publishes it as <sha256 of the zip>.zip beside latest.txt = "RELEASE <sha256>",
# and serves that folder on 127.0.0.1:PORT (default 8080) until stopped.
set -e
release=$1 client=$2 port=${3:-8080}
out=$(mktemp -d)
(cd "$client" && python3 -m zipfile -c "$out/package.zip" .)
digest=$(sha256sum "$out/package.zip" | cut -d' ' -f1)
mv "$out/package.zip" "$out/$digest.zip"
echo "$release $digest" > "$out/latest.txt"
echo "Publicado: $release $digest em http://127.0.0.1:$port/"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out"
