#!/usr/bin/env bash
# Starts MineNia the way a user runs it here: the Debian packages and Xvfb (:99), the stand-in
# servers, a build of L2Updater/MineNia, then the launcher under Mono on DISPLAY=:99. Its page
# opens in chromium (the WebView2 stand-in, stubs/WebView2) on the same display.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
bash stubs/server/start.sh
dotnet build L2Updater/MineNia/MineNia.csproj -v q -nologo
export DISPLAY=:99 MONO_IOMAP=all
exec mono L2Updater/MineNia/bin/Debug/net48/L2Updater.exe "$@"
