#!/usr/bin/env bash
# Stand-in for the internet, for one command: builds and starts stubs/StandIns (the account service,
# Apple Music and Spotify's token endpoint behind a CONNECT tunnel, the Spiral panel on 8088), points
# the command at them, runs it, stops them and exits with the command's exit code.
#   bash stubs/with-stand-ins.sh <command...>
# Ports: STANDINS_ACCOUNT_PORT (5071), STANDINS_TUNNEL_PORT (5072), STANDINS_SPIRAL_PORT (8088).
set -u
[ $# -gt 0 ] || { echo "usage: bash $0 <command...>" >&2; exit 2; }
project="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/StandIns"
export STANDINS_ACCOUNT_PORT="${STANDINS_ACCOUNT_PORT:-5071}" STANDINS_TUNNEL_PORT="${STANDINS_TUNNEL_PORT:-5072}"
export STANDINS_SPIRAL_PORT="${STANDINS_SPIRAL_PORT:-8088}" STANDINS_DIR="$(mktemp -d "${TMPDIR:-/tmp}/stand-ins.XXXXXX")"
log="$STANDINS_DIR/stand-ins.log" pid=""

stop() { [ -n "$pid" ] && kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null; rm -rf "$STANDINS_DIR"; }
fail() { echo "with-stand-ins: $1" >&2; { grep -E ": error |couldn't listen" -A1 "$log" || tail -n 5 "$log"; } | head -n 10 >&2; exit 1; }
trap stop EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

dotnet build "$project/StandIns.csproj" -nologo -v q -c Release >"$log" 2>&1 || fail "building $project failed:"
dotnet "$project/bin/Release/net10.0/StandIns.dll" >>"$log" 2>&1 &
pid=$!
for _ in $(seq 300); do
    [ -f "$STANDINS_DIR/ready" ] && break
    kill -0 "$pid" 2>/dev/null || fail "the stand-ins stopped while starting:"
    sleep 0.1
done
[ -f "$STANDINS_DIR/ready" ] || fail "the stand-ins weren't ready within 30 s:"

export TorreNexApi__BaseUrl="http://127.0.0.1:$STANDINS_ACCOUNT_PORT/" HTTPS_PROXY="http://127.0.0.1:$STANDINS_TUNNEL_PORT"
export NO_PROXY="127.0.0.1,localhost" SSL_CERT_FILE="$STANDINS_DIR/ca.pem"
"$@"
