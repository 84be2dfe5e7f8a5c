#!/usr/bin/env bash
# Builds the solution and runs all tests against Azurite (the Azure Storage emulator), which it
# installs from the npm registry, starts on 127.0.0.1 and stops again.
set -u
cd "$(dirname "$0")/.."
tools=.tools/azurite
if [ ! -x "$tools/node_modules/.bin/azurite" ]; then
    npm install --silent --no-audit --no-fund --prefix "$tools" azurite@3.37.0 || exit 1
fi
data=$(mktemp -d)
"$tools/node_modules/.bin/azurite" --silent --location "$data" --blobHost 127.0.0.1 --queueHost 127.0.0.1 \
    --tableHost 127.0.0.1 --skipApiVersionCheck --loose &
azurite_pid=$!
trap 'kill $azurite_pid 2>/dev/null; wait $azurite_pid 2>/dev/null; rm -rf "$data"' EXIT
for port in 10000 10001 10002; do
    for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
export OneComputeStorageConnectionString=UseDevelopmentStorage=true
out=$(mktemp)
dotnet test OneCompute.sln "$@" | tee "$out"
rc=${PIPESTATUS[0]}
# The plain closing line: "N passed, N failed".
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$out"
rm -f "$out"
exit "$rc"
