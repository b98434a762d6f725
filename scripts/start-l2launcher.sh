#!/usr/bin/env bash
# Starts L2Launcher (L2Updater/src/L2Launcher) the way a user runs it here: the Debian packages and
# Xvfb (:99), the stand-in servers (its content: stubs/server/generate_launcher.py), a build of
# L2Updater/L2Launcher, then L2Updater.exe under Mono on DISPLAY=:99. The build's output folder stands
# for the game client folder (the launcher wants a `system` folder beside it); L2Updater.ini beside the exe
# points UpdateUrl at the stand-in's HTTPS server (the launcher refuses plain http). stubs/cmd comes first
# on PATH, so the restart after a self-update finds the cmd.exe stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
bash stubs/server/start.sh
dotnet build L2Updater/L2Launcher/L2Launcher.csproj -v q -nologo
out=L2Updater/L2Launcher/bin/Debug/net48
mkdir -p "$out/system"
printf 'UpdateUrl=https://updates.example/launcher/\n' > "$out/L2Updater.ini"
export DISPLAY=:99 MONO_IOMAP=all PATH="$PWD/stubs/cmd:$PATH"
exec mono "$out/L2Updater.exe" "$@"
