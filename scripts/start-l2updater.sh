#!/usr/bin/env bash
# Starts L2Updater the way a user runs it here: Debian packages and the X display (setup.sh), the
# stand-in update server, a build, then the program under Mono on the X display (DISPLAY, else :99).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
bash stubs/server/start.sh
dotnet build L2Updater/L2Updater -v q -nologo
DISPLAY="${DISPLAY:-:99}" MONO_IOMAP=all exec mono L2Updater/L2Updater/bin/Debug/net48/L2Updater.exe "$@"
