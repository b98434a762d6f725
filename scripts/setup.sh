#!/usr/bin/env bash
# Installs from Debian what the build, the tests and the programs need, when it is missing. Idempotent.
set -euo pipefail
packages=(mono-complete xvfb xauth libgdiplus openbox xdotool nginx-light openssl ca-certificates chromium)
missing=()
for p in "${packages[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
# An X display for the windows and the window tests.
if ! pgrep -x Xvfb >/dev/null; then
  rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
  (Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &)
  sleep 1
fi
# A window manager on it: without one the windows get no frame and WindowState changes do nothing.
# Debian's configuration, with every window in the "above" layer: Mono 6.8 on 64-bit reads
# _NET_WM_STATE's atoms as 32-bit values and so sees only the first half of the list; a maximized
# window reads as maximized only when a state follows the two maximized atoms, as "above" does.
if ! pgrep -x openbox >/dev/null; then
  sed 's#^</applications>#<application class="*"><layer>above</layer></application>\n&#' \
    /etc/xdg/openbox/rc.xml > /tmp/openbox-rc.xml
  (DISPLAY=:99 openbox --config-file /tmp/openbox-rc.xml >/dev/null 2>&1 &)
  sleep 1
fi
