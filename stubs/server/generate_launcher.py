#!/usr/bin/env python3
"""Stand-in content of L2Launcher's update server (the real server can't be had here).

Run by stubs/server/start.sh as `python3 generate_launcher.py <www>`; lays out under <www>/http (served at
https://updates.example/launcher/, and as plain HTTP at http://127.0.0.1:8080/, which LauncherForm refuses)
what LauncherForm reads:
  files/<path>   a sample client: system/l2.exe (the game stand-in, stubs/game/Game.cs built with mcs),
                 a few data files, and L2Updater.exe (the launcher itself, built from its source with mcs and
                 stamped with the time, so it differs from the client's copy and the self-update runs);
  manifest.txt   one line per file: sha256 (hex), size, path (tab-separated, '/' separators);
  news.txt       the news shown in the form.
"""
import hashlib
import os
import shutil
import subprocess
import sys
import time

here = os.path.dirname(os.path.abspath(__file__))
repo = os.path.dirname(os.path.dirname(here))
http = os.path.join(sys.argv[1], "http")
files = os.path.join(http, "files")


def write(path, data):
    full = os.path.join(files, path)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    with open(full, "wb") as f:
        f.write(data)


def mcs(out, *args):
    full = os.path.join(files, out)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    subprocess.run(["mcs", "-nologo", "-out:" + full] + list(args), check=True, stdout=subprocess.DEVNULL)


shutil.rmtree(files, ignore_errors=True)

mcs("system/l2.exe", os.path.join(repo, "stubs/game/Game.cs"))
write("system/l2.ini", b"[Engine]\r\nLanguage=en\r\nServerAddr=127.0.0.1\r\n")
write("system/Lineage II.ini", b"[Window]\r\nWidth=1024\r\nHeight=768\r\n")
# new bytes on each run: every start of the server leaves a changed file for the launcher to download
write("maps/17_21.unr", os.urandom(300 * 1024))
# the launcher's next version: its own source, stamped with this run's time, so the served exe differs from
# the one the client has (dotnet build, or an earlier run's) and the self-update runs on each start
stamp = os.path.join(sys.argv[1], "launcher-version.cs")
with open(stamp, "w") as f:
    f.write('[assembly: System.Reflection.AssemblyInformationalVersion("stand-in %s")]\n'
            % time.strftime("%Y-%m-%d %H:%M:%S", time.gmtime()))
mcs("L2Updater.exe", "-target:winexe", "-r:System.Windows.Forms.dll", "-r:System.Drawing.dll",
    os.path.join(repo, "L2Updater/src/L2Launcher/L2Updater.cs"), stamp)
os.remove(stamp)

lines = []
for folder, _, names in sorted(os.walk(files)):
    for name in sorted(names):
        full = os.path.join(folder, name)
        with open(full, "rb") as f:
            data = f.read()
        path = os.path.relpath(full, files).replace(os.sep, "/")
        lines.append("%s\t%d\t%s\n" % (hashlib.sha256(data).hexdigest(), len(data), path))
with open(os.path.join(http, "manifest.txt"), "w", newline="\n") as f:
    f.write("# sha256\tsize\tpath\n" + "".join(lines))
with open(os.path.join(http, "news.txt"), "w", newline="\n") as f:
    f.write("Stand-in update server\n\n"
            "Server maintenance is over: the game files were updated.\n"
            "The launcher updates itself; after the update it restarts on its own.\n")
