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
bash scripts/link-tools.sh

# Claude Code CLI (the chat engine): the npm package at a pinned version. Its native binary is
# linked as /opt/jalnoro/claude-code/claude (tests link it into their own data folder) and where
# AppPaths.CliExe points for $JALNORO_DATA_DIR (default ~/.local/share/jalnoRo), as the Windows
# installer would put it.
CLAUDE_CODE_VERSION=2.1.346
ENGINE_HOME=/opt/jalnoro/claude-code
case "$(uname -m)" in aarch64|arm64) ENGINE_ARCH=arm64 ;; *) ENGINE_ARCH=x64 ;; esac
if ! "$ENGINE_HOME/claude" --version 2>/dev/null | grep -q "^$CLAUDE_CODE_VERSION "; then
  npm install --prefix "$ENGINE_HOME" --no-audit --no-fund --ignore-scripts "@anthropic-ai/claude-code@$CLAUDE_CODE_VERSION"
  ln -sf "$ENGINE_HOME/node_modules/@anthropic-ai/claude-code-linux-$ENGINE_ARCH/claude" "$ENGINE_HOME/claude"
fi
ENGINE_DATA_DIR="${JALNORO_DATA_DIR:-$HOME/.local/share/jalnoRo}"
mkdir -p "$ENGINE_DATA_DIR/engine"
ln -sf "$ENGINE_HOME/claude" "$ENGINE_DATA_DIR/engine/jalnoRo.Engine.exe"
