#!/usr/bin/env bash
# Installs what the build and the tests need on a fresh Debian machine (apt, npm, NuGet only).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet restore JalnoRo.sln
# Python and ffmpeg stand in for the Windows downloads (scripts/link-tools.sh puts them in place).
if [ ! -x /usr/bin/python3 ] || ! command -v ffmpeg >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3 ffmpeg
fi
if [ -n "${JALNORO_DATA_DIR:-}" ]; then bash scripts/link-tools.sh "$JALNORO_DATA_DIR"; fi
