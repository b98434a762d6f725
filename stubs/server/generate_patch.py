#!/usr/bin/env python3
"""Stand-in content of MineNia's patch server (the real one can't be had here).

Run by stubs/server/start.sh as `python3 generate_patch.py <www>`; lays out under <www>/https/patch
(served as https://updates.example/patch/) what MineNia's Patcher, PublicRelease, NewsFeed and
LocalWeather read:
  releases/<N>/<path>    the files of release N: NovaAntiCheat.exe (stubs/NovaAntiCheat/NovaAntiCheat.cs
                         built with mcs, or the game stand-in under that name while that file is absent),
                         system/L2.exe (the game stand-in, stubs/game/Game.cs), system/L2.bin,
                         system/Interface.u, system/NovaSlot1.ini, system/NovaSlot2.ini and the lobby map
                         system/data/maps/Lobby01.unr (sample bytes, which change with N except the map's);
  manifest.json          {version, generatedAtUtc, files: [{path, size, sha256, url}]} of the release;
  version.json           {build: N, manifestUrl, manifestSha256} naming that manifest;
  launcher_version.json  {version}: the launcher version MineNia.csproj builds, so no launcher update;
  news.json              the announcement feed (version 1), and news.txt / legacy/news.txt in the older
                         text format (legacy/ has no news.json, so a reader there falls back to the text);
  weather.json           {ok, forecast: [{time, temperature, summary}], message} for the coming hours.
Without --release it keeps the release already published (publishing release 1 if there is none);
`python3 generate_patch.py <www> --release N` publishes release N, as a newer release on the server.
"""
import datetime
import hashlib
import json
import os
import re
import shutil
import subprocess
import sys

here = os.path.dirname(os.path.abspath(__file__))
repo = os.path.dirname(os.path.dirname(here))
patch = os.path.join(sys.argv[1], "https", "patch")
base = "https://updates.example/patch/"


def save(path, data):
    full = os.path.join(patch, path)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    with open(full + ".tmp", "wb") as f:
        f.write(data if isinstance(data, bytes) else data.encode("utf-8"))
    os.replace(full + ".tmp", full)


def sample(name, size):
    """Deterministic bytes for a sample file, from its name and size."""
    out = bytearray()
    while len(out) < size:
        out += hashlib.sha256(("%s/%d" % (name, len(out))).encode()).digest()
    return bytes(out[:size])


def publish(release):
    folder = os.path.join(patch, "releases", str(release))
    shutil.rmtree(os.path.join(patch, "releases"), ignore_errors=True)
    os.makedirs(os.path.join(folder, "system", "data", "maps"))
    guard = os.path.join(repo, "stubs/NovaAntiCheat/NovaAntiCheat.cs")
    if not os.path.exists(guard):
        guard = os.path.join(repo, "stubs/game/Game.cs")
    for out, source in (("NovaAntiCheat.exe", guard), ("system/L2.exe", os.path.join(repo, "stubs/game/Game.cs"))):
        subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(folder, out), source],
                       check=True, stdout=subprocess.DEVNULL)
    files = {
        "system/L2.bin": sample("L2.bin/%d" % release, 48 * 1024),
        "system/Interface.u": sample("Interface.u/%d" % release, 24 * 1024),
        "system/NovaSlot1.ini": "[Slot]\r\nIndex=1\r\nRelease=%d\r\n" % release,
        "system/NovaSlot2.ini": "[Slot]\r\nIndex=2\r\nRelease=%d\r\n" % release,
        "system/data/maps/Lobby01.unr": sample("Lobby01.unr", 16 * 1024),
    }
    for path, data in files.items():
        with open(os.path.join(folder, path), "wb") as f:
            f.write(data if isinstance(data, bytes) else data.encode("utf-8"))
    entries = []
    for path in ["NovaAntiCheat.exe", "system/L2.exe"] + sorted(files):
        with open(os.path.join(folder, path), "rb") as f:
            data = f.read()
        entries.append({"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(),
                        "url": "%sreleases/%d/%s" % (base, release, path)})
    published = datetime.datetime(2025, 1, 1, tzinfo=datetime.timezone.utc) + datetime.timedelta(days=release)
    manifest = json.dumps({"version": "1.0.%d" % release, "generatedAtUtc": published.strftime("%Y-%m-%dT%H:%M:%SZ"),
                           "files": entries}, indent=2).encode()
    save("manifest.json", manifest)
    save("version.json", json.dumps({"build": release, "manifestUrl": base + "manifest.json",
                                     "manifestSha256": hashlib.sha256(manifest).hexdigest()}, indent=2))


def published_release():
    try:
        with open(os.path.join(patch, "version.json")) as f:
            return int(json.load(f)["build"])
    except (OSError, ValueError, KeyError):
        return None


release = int(sys.argv[sys.argv.index("--release") + 1]) if "--release" in sys.argv else None
if release is not None or published_release() is None:
    publish(release or 1)

with open(os.path.join(repo, "L2Updater/MineNia/MineNia.csproj")) as f:
    launcher = re.search(r"<Version>([^<]+)</Version>", f.read()).group(1)
save("launcher_version.json", json.dumps({"version": launcher}))

now = datetime.datetime.now(datetime.timezone.utc).replace(minute=0, second=0, microsecond=0)
posts = [
    ("updates", "Patch installed", "The game files were updated. The launcher installs the patch on its own.", 0),
    ("events", "Weekend event", "Double drop on Saturday and Sunday.", 1),
    ("maintenance", "Server maintenance", "The servers restart on Tuesday at 06:00 UTC for about an hour.", 3),
]
save("news.json", json.dumps({"version": 1, "posts": [
    {"category": c, "title": t, "body": b, "publishedAt": (now - datetime.timedelta(days=d)).isoformat()}
    for c, t, b, d in posts]}, indent=2))
legacy = "".join("%s_DATE=%s\n[%s]\n%s\n%s\n\n" % (
    {"updates": "UPDATE", "events": "EVENT", "maintenance": "MAINTENANCE"}[c],
    (now - datetime.timedelta(days=d)).strftime("%Y-%m-%d %H:%M"),
    {"updates": "UPDATE", "events": "EVENT", "maintenance": "MAINTENANCE"}[c], t, b) for c, t, b, d in posts)
save("news.txt", legacy)
save("legacy/news.txt", legacy)
save("weather.json", json.dumps({"ok": True, "message": None, "forecast": [
    {"time": (now + datetime.timedelta(hours=3 * i)).isoformat(), "temperature": round(-4 + 1.5 * i, 1),
     "summary": ["Clear", "Cloudy", "Light snow", "Snow"][i % 4]} for i in range(4)]}, indent=2))
