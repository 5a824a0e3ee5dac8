#!/usr/bin/env bash
# Installs what the build and the tests need on a fresh Debian machine (apt, npm, NuGet only).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet restore JalnoRo.sln
