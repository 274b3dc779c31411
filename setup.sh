#!/usr/bin/env bash
# Installs the Debian packages this project needs where they are missing, then restores and builds
# Backend.exe, the tests and the example.
set -eu
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb xauth rclone tesseract-ocr xdg-utils gcc tzdata; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build -nologo -v q tests/Backend.Tests
dotnet build -nologo -v q examples
