#!/usr/bin/env bash
# Starts the station server stand-in (stubs/StationServer), points the app's web traffic at it
# through HTTPS_PROXY and its CA through SSL_CERT_FILE, runs the given command, then stops the server.
set -u
here=$(cd "$(dirname "$0")" && pwd)
export DALLELIA_SERVER_PORT=${DALLELIA_SERVER_PORT:-5180} DALLELIA_PROXY_PORT=${DALLELIA_PROXY_PORT:-5181}
export DALLELIA_CA_FILE=${DALLELIA_CA_FILE:-$(mktemp -d)/ca.pem}
rm -f "$DALLELIA_CA_FILE"
dotnet build -v q "$here/StationServer/StationServer.csproj" >/dev/null || exit 1
dotnet "$here/StationServer/bin/Debug/net10.0/StationServer.dll" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do [ -s "$DALLELIA_CA_FILE" ] && break; sleep 0.2; done
export HTTPS_PROXY=http://127.0.0.1:$DALLELIA_PROXY_PORT NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=$DALLELIA_CA_FILE
export DALLELIA_LOCATION=${DALLELIA_LOCATION-59.9,10.7}
"$@"
