#!/usr/bin/env bash
# Installs the Debian packages that building, running and testing need (Mono, libgdiplus, X11 for the
# Windows API stand-in, Xvfb, a CJK font, and xdotool/trayer for headless tries).
set -euo pipefail
need=(mono-devel libgdiplus xvfb xauth gcc libx11-dev openssl ca-certificates-mono fonts-wqy-microhei xdotool trayer)
missing=()
for p in "${need[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
