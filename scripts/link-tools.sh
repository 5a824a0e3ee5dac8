#!/usr/bin/env bash
# Puts Debian's python3, ffmpeg and ffprobe and the whisper-cli stand-in (stubs/whisper-cli, with a
# placeholder model) where the Windows downloads land under a data folder: PythonRuntime.PythonExe
# and MediaTools' FfmpegExe, FfprobeExe, WhisperExe and WhisperModel.
# Usage: bash scripts/link-tools.sh [DATA_DIR]    (default: $JALNORO_DATA_DIR, else ~/.local/share/jalnoRo as AppPaths)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
data="${1:-${JALNORO_DATA_DIR:-$HOME/.local/share/jalnoRo}}"
mkdir -p "$data/runtime/pyenv/Scripts" "$data/tools/ffmpeg-9.1" "$data/tools/whisper-b5907" "$data/tools/models"
ln -sf /usr/bin/python3 "$data/runtime/pyenv/Scripts/python.exe"
ln -sf /usr/bin/ffmpeg "$data/tools/ffmpeg-9.1/ffmpeg.exe"
ln -sf /usr/bin/ffprobe "$data/tools/ffmpeg-9.1/ffprobe.exe"
ln -sf "$root/stubs/whisper-cli" "$data/tools/whisper-b5907/whisper-cli.exe"
model="$data/tools/models/ggml-small-q8_0.bin"
[ -e "$model" ] || echo "placeholder: the whisper-cli stand-in reads no model" > "$model"
