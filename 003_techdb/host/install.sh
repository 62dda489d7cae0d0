#!/bin/sh
# Builds edge-js 26.1.0 for Mono into node_modules beside this script (see README.md, "Start").
# Needs node, npm, python3, g++, make and mono-complete; skips when the build is already there.
set -e
cd "$(dirname "$0")"
out=node_modules/edge-js/build/Release
if [ -f "$out/edge_nativeclr.node" ] && [ -f "$out/MonoEmbedding.exe" ]; then
  exit 0
fi
npm install --prefix . --no-save --ignore-scripts edge-js@26.1.0
nodedir=$(node -p "require('path').resolve(process.execPath, '../..')")
cd node_modules/edge-js
node "$(npm root -g)/npm/node_modules/node-gyp/bin/node-gyp.js" configure --release --nodedir="$nodedir"
make -C build edge_nativeclr
mcs -sdk:4.5 -target:exe -out:build/Release/MonoEmbedding.exe src/mono/*.cs src/common/*.cs
