#!/usr/bin/env bash
# Installs what the build and the tests need on a fresh Debian machine (apt, npm, NuGet only).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet restore JalnoRo.sln
# Python and ffmpeg stand in for the Windows downloads (scripts/link-tools.sh puts them in place).
# The Mac client window on Linux (Photino.NET): WebKitGTK under Xvfb, screenshot tools, and what
# 003_JalnoRoMac/linux/photino-compat.sh needs to make Photino.Native load on Debian 12.
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3 ffmpeg \
  libwebkit2gtk-4.1-0 libgtk-3-0 libnotify4 xvfb xauth x11-apps imagemagick gcc libc6-dev binutils patchelf >/dev/null
if [ -n "${JALNORO_DATA_DIR:-}" ]; then bash scripts/link-tools.sh "$JALNORO_DATA_DIR"; fi
