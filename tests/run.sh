#!/usr/bin/env bash
# Builds and runs Wamdah's tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test Wamdah.Tests.csproj
