#!/usr/bin/env python3
"""Stand-in content for L2Updater's update server (the real server can't be had here).

Run by stubs/server/start.sh as `python3 generate_updater.py <www>`; lays out sample data it makes
itself under <www>/https/updater/ (served as https://updates.example/updater/):
  manifest.json(.sig)        two clients: "main" (guard, signed file list), "classic" (files_sha256)
  clients/<id>/files.json     the file lists (main's with files.json.sig)
  mirror/<id>/...             client files: the game and guard stand-ins (stubs/game, stubs/guard,
                              built with mcs), data files, a `user` file; each list has a `delete`
                              entry. The first base URL of each client is a port where nothing
                              listens, so downloads fall back to the second mirror.
  news.json, status.json      the shapes NewsFeed parses
  bin/L2Updater.exe           the updater binary that manifest.updater names
  test/<variant>/manifest.json(.sig)  bad-signature, old-serial, expired, bad-files-hash
Signatures: ECDSA P-256 over SHA-256, DER, detached at <url>.sig; key_id = first 8 bytes of the
SHA-256 of the public key's DER SubjectPublicKeyInfo, in hex. The key is the stand-in's own, made
once in <www>/../keys (stand-in.key.pem, and stand-in.pub.der for the tests); it is none of the
keys pinned in the program, so the program itself refuses this manifest as tampered.
"""
import hashlib
import json
import os
import random
import shutil
import subprocess
import sys

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec

BASE = "https://updates.example/updater/"
DOWN_MIRROR = "https://updates.example:9443/mirror/"  # nothing listens on 9443
STUBS = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))

www = os.path.abspath(sys.argv[1])
run = os.path.dirname(www)
out = os.path.join(www, "https", "updater")
keys = os.path.join(run, "keys")
build = os.path.join(run, "build")
os.makedirs(keys, exist_ok=True)
os.makedirs(build, exist_ok=True)

# The key is made once and kept, so the tests' copy of the public key stays valid across runs.
key_file = os.path.join(keys, "stand-in.key.pem")
if not os.path.exists(key_file):
    pem = ec.generate_private_key(ec.SECP256R1()).private_bytes(
        serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption())
    with open(key_file, "wb") as f:
        f.write(pem)
with open(key_file, "rb") as f:
    key = serialization.load_pem_private_key(f.read(), password=None)
der = key.public_key().public_bytes(serialization.Encoding.DER, serialization.PublicFormat.SubjectPublicKeyInfo)
with open(os.path.join(keys, "stand-in.pub.der"), "wb") as f:
    f.write(der)
KEY_ID = hashlib.sha256(der).hexdigest()[:16]


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)
    return data


def write_json(path, obj, sign=True):
    data = write(path, json.dumps(obj, indent=2, ensure_ascii=False).encode("utf-8"))
    if sign:
        write(path + ".sig", key.sign(data, ec.ECDSA(hashes.SHA256())))
    return data


def compile_cs(name, source_path=None, source_text=None):
    """Builds with mcs once; rebuilt only when the source changes, so file hashes stay stable."""
    exe = os.path.join(build, name)
    if source_text is not None:
        source_path = os.path.join(build, name + ".cs")
        if not os.path.exists(source_path) or open(source_path).read() != source_text:
            with open(source_path, "w") as f:
                f.write(source_text)
    if not os.path.exists(exe) or os.path.getmtime(exe) < os.path.getmtime(source_path):
        subprocess.run(["mcs", "-nologo", "-out:" + exe, source_path], check=True)
    with open(exe, "rb") as f:
        return f.read()


game = compile_cs("l2.exe", os.path.join(STUBS, "game", "Game.cs"))
guard = compile_cs("guard.exe", os.path.join(STUBS, "guard", "Guard.cs"))
updater = compile_cs("L2Updater.exe", source_text=(
    "// Stand-in for a newer L2Updater build, served as manifest.updater by generate_updater.py.\n"
    "static class Updater { static void Main() { System.Console.WriteLine(\"L2Updater stand-in 9.9.9\"); } }\n"))


def sample(seed, size):
    return random.Random(seed).randbytes(size)


clients = {
    "main": {
        "files": {
            "system/l2.exe": game,
            "system/guard.exe": guard,
            "system/guard.ini": b"; exit code of the guard stand-in: 0 allow, 10, 30, 40, 70 block\nexit_code=0\n",
            "data/world.dat": sample("main/world", 1536 * 1024),
            "data/sound/interface.dat": sample("main/interface", 300 * 1024),
        },
        "user": ["system/guard.ini"],
        "delete": ["system/old.dll"],
    },
    "classic": {
        "files": {
            "system/l2.exe": game,
            "system/option.ini": b"[Video]\nWidth=1024\nHeight=768\n",
            "data/world.dat": sample("classic/world", 1024 * 1024),
            "maps/Giran Castle.dat": sample("classic/giran", 64 * 1024),
        },
        "user": ["system/option.ini"],
        "delete": ["system/patch_old.dat"],
    },
}

shutil.rmtree(out, ignore_errors=True)
lists = {}
for cid, c in clients.items():
    entries = []
    for path, data in c["files"].items():
        write(os.path.join(out, "mirror", cid, *path.split("/")), data)
        entry = {"path": path, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}
        if path in c["user"]:
            entry["user"] = True
        entries.append(entry)
    file_list = {"format": 1, "key_id": KEY_ID, "client": cid, "version": "1.0." + str(len(entries)),
                 "files": entries, "delete": c["delete"]}
    # main's list carries its own signature; classic's is pinned by files_sha256 in the manifest
    lists[cid] = write_json(os.path.join(out, "clients", cid, "files.json"), file_list, sign=cid == "main")

write_json(os.path.join(out, "news.json"), {"items": [
    {"date": "2025-03-01", "title": "Stand-in server is up", "url": BASE + "news.json"},
    {"date": "2025-02-14", "title": "Classic client: new Giran map"},
    {"title": "Maintenance every Tuesday"},
]}, sign=False)
write_json(os.path.join(out, "status.json"), {"servers": [
    {"id": "1", "name": "Bartz", "online": True, "players": 17},
    {"id": "2", "name": "Giran", "online": False},
]}, sign=False)
write(os.path.join(out, "bin", "L2Updater.exe"), updater)


def manifest(serial=100, expires="2099-01-01T00:00:00Z", classic_sha=None):
    def client(cid, title_en, title_ru, extra):
        return dict({"id": cid, "title": {"en": title_en, "ru": title_ru}, "exe": "system/l2.exe",
                     "files": BASE + "clients/" + cid + "/files.json",
                     "base_urls": [DOWN_MIRROR + cid + "/", BASE + "mirror/" + cid + "/"]}, **extra)
    return {
        "format": 1, "key_id": KEY_ID, "serial": serial,
        "issued_at": "2025-01-01T00:00:00Z", "expires_at": expires,
        "updater": {"version": "9.9.9", "url": BASE + "bin/L2Updater.exe",
                    "sha256": hashlib.sha256(updater).hexdigest(), "size": len(updater)},
        "clients": [
            client("main", "Main", "Основной", {"args": "-lang=en", "servers": ["1"], "guard": "system/guard.exe"}),
            client("classic", "Classic", "Классика", {"servers": ["2"], "files_sha256":
                                                          classic_sha or hashlib.sha256(lists["classic"]).hexdigest()}),
        ],
        "links": {"site": BASE + "news.json", "forum": BASE + "news.json", "cabinet": BASE + "status.json"},
        "news_url": BASE + "news.json", "status_url": BASE + "status.json",
    }


write_json(os.path.join(out, "manifest.json"), manifest())
write_json(os.path.join(out, "test", "old-serial", "manifest.json"), manifest(serial=50))
write_json(os.path.join(out, "test", "expired", "manifest.json"), manifest(expires="2020-01-01T00:00:00Z"))
write_json(os.path.join(out, "test", "bad-files-hash", "manifest.json"),
           manifest(classic_sha=hashlib.sha256(lists["main"]).hexdigest()))
# signed, then changed: the signature no longer matches the bytes
tampered = os.path.join(out, "test", "bad-signature", "manifest.json")
write_json(tampered, manifest())
write_json(tampered, manifest(serial=101), sign=False)
