#!/usr/bin/env bash
# Installs the Debian packages the build and tests need, builds the Windows Runtime stand-in
# (stubs/winrt) and the whole solution, and runs every test. Run from anywhere: bash test.sh
set -euo pipefail
cd "$(dirname "$0")"

packages=(fonts-arphic-gbsn00lp gcc make pkg-config libpoppler-glib-dev libcairo2-dev)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}"
fi

make -C stubs/winrt
dotnet build Rpdf.slnx
dotnet test Rpdf.slnx --no-build
