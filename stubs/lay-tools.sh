#!/usr/bin/env bash
# Stand-in for the installer's Tools/ folder: links Debian's ffmpeg and yt-dlp into the Tools/
# folder of a build output, as ffmpeg.exe and yt-dlp.exe for the host, and under the names
# without .exe, where yt-dlp looks for FFmpeg on Linux.
# Usage: bash stubs/lay-tools.sh BUILD_OUTPUT_FOLDER
set -euo pipefail
mkdir -p "$1/Tools"
for name in ffmpeg yt-dlp; do
  ln -sf "$(command -v "$name")" "$1/Tools/$name"
  ln -sf "$(command -v "$name")" "$1/Tools/$name.exe"
done
