#!/usr/bin/env bash
# Builds and runs Wamdah's tests. The translation tests reach their three outside services
# through the stand-in in stubs/TranslateStandIn: a local proxy that this script starts, trusts
# through SSL_CERT_FILE, points HTTPS_PROXY at, and stops when the tests end.
set -euo pipefail
cd "$(dirname "$0")/.."
# The page-script tests run the script in headless Chromium, from Debian's packages.
command -v chromium >/dev/null || { apt-get update -qq && apt-get install -y -qq --no-install-recommends chromium; }
dotnet build tests/Wamdah.Tests.csproj
dotnet build stubs/TranslateStandIn/TranslateStandIn.csproj

work=$(mktemp -d)
export TRANSLATOR_STANDIN_KEY="key-$RANDOM$RANDOM$RANDOM"
dotnet stubs/TranslateStandIn/bin/Debug/net10.0/TranslateStandIn.dll "$work" &
standin=$!
trap 'kill $standin 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 300); do [ -s "$work/port" ] && break; sleep 0.1; done
[ -s "$work/port" ] || { echo "translation stand-in did not start" >&2; exit 1; }

HTTPS_PROXY="http://127.0.0.1:$(cat "$work/port")" SSL_CERT_FILE="$work/ca.pem" \
  dotnet test tests/Wamdah.Tests.csproj --no-build
