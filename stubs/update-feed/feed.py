#!/usr/bin/env python3
"""Stand-in for the update feed (GitHub's "latest release" API and its download), on loopback only.

Builds one release from FILES, a folder laid out like the game folder (e.g. FILES/files/source/README.txt):
the zip Def-Jam-Vendetta-Recompiled-Windows.zip holds them under "Def Jam Vendetta Recompiled/" with
files/release-manifest.txt ("# Def Jam Vendetta Recompiled VERSION", then "<sha256> <size> <path>" per file),
and latest.json says tag_name, html_url, body (the notes, Markdown) and the asset's
browser_download_url, size and digest ("sha256:..."). Serves both on 127.0.0.1 and prints the address
for the settings program's own setting, then serves until killed:

    VENDETTA_UPDATE_URL=http://127.0.0.1:PORT/latest.json

usage: feed.py FILES --version 0.2.0 [--port 0] [--bad-digest] [--short] [--none] [--notes TEXT]
  --bad-digest  the digest doesn't match the zip      --short  the size given is one byte more
  --none        latest.json answers 404 (no release yet)
"""
import argparse, hashlib, http.server, io, json, os, sys, zipfile

a = argparse.ArgumentParser()
a.add_argument("files")
a.add_argument("--version", required=True)
a.add_argument("--port", type=int, default=0)
a.add_argument("--bad-digest", action="store_true")
a.add_argument("--short", action="store_true")
a.add_argument("--none", action="store_true")
a.add_argument("--notes", default=None)
args = a.parse_args()

ZIP = "Def-Jam-Vendetta-Recompiled-Windows.zip"
TOP = "Def Jam Vendetta Recompiled/"
entries = []
for dirpath, _, names in os.walk(args.files):
    for name in sorted(names):
        full = os.path.join(dirpath, name)
        rel = os.path.relpath(full, args.files).replace(os.sep, "/")
        if rel != "files/release-manifest.txt":
            entries.append((rel, open(full, "rb").read()))
manifest = f"# Def Jam Vendetta Recompiled {args.version}\n" + "".join(
    f"{hashlib.sha256(d).hexdigest()} {len(d)} {p}\n" for p, d in entries)
buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
    for p, d in entries:
        z.writestr(TOP + p, d)
    z.writestr(TOP + "files/release-manifest.txt", manifest)
zipped = buffer.getvalue()
digest = hashlib.sha256(zipped + (b"x" if args.bad_digest else b"")).hexdigest()
notes = args.notes or (f"## {args.version}\n\n### New\n- The stand-in release {args.version}. It changes a few files.\n"
                       "- A second point. More about it.\n\n### Good to know\n- The update rebuilds the game on your PC.")


class Feed(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        base = f"http://127.0.0.1:{self.server.server_port}"
        if self.path == "/latest.json" and not args.none:
            body = json.dumps({
                "tag_name": "v" + args.version, "html_url": base + "/releases/v" + args.version, "body": notes,
                "assets": [{"name": ZIP, "browser_download_url": base + "/" + ZIP,
                            "size": len(zipped) + (1 if args.short else 0), "digest": "sha256:" + digest}],
            }).encode()
        elif self.path == "/" + ZIP:
            body = zipped
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *_):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Feed)
print(f"VENDETTA_UPDATE_URL=http://127.0.0.1:{server.server_port}/latest.json", flush=True)
server.serve_forever()
