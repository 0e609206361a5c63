"""Stand-in for the TALRETO update site (the real site is not part of this project).

Serves, on a loopback port, /api/desktop/update: the offered version, origin, size and SHA-256 of
the setup file, notes, and an RSA-SHA256 (PKCS#1 v1.5) signature over the "TALRETO/1|..." text
that TalretoUpdate verifies, made with the private half of the stand-in release key
(release-private.json, kept here only; release-public.xml is embedded in the programs); and
/api/desktop/setup: the setup file itself.

    python3 site.py --version 1.1.0 --setup ../../Setup/bin/Debug/TALRETO-setup.exe [--port 8765] [--key other.json]
"""
import argparse
import base64
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
SHA256_PREFIX = bytes.fromhex("3031300d060960864801650304020105000420")


def sign(key, text):
    size = (key["n"].bit_length() + 7) // 8
    digest = SHA256_PREFIX + hashlib.sha256(text.encode("utf-8")).digest()
    block = b"\x00\x01" + b"\xff" * (size - len(digest) - 3) + b"\x00" + digest
    return pow(int.from_bytes(block, "big"), key["d"], key["n"]).to_bytes(size, "big")


def main():
    options = argparse.ArgumentParser()
    options.add_argument("--version", required=True)
    options.add_argument("--setup", required=True)
    options.add_argument("--port", type=int, default=8765)
    options.add_argument("--key", default=os.path.join(HERE, "release-private.json"))
    args = options.parse_args()
    with open(args.key) as source:
        key = json.load(source)
    with open(args.setup, "rb") as source:
        setup = source.read()
    origin = "http://127.0.0.1:%d" % args.port
    sha = hashlib.sha256(setup).hexdigest()
    text = "TALRETO/1|%s|%s|%d|%s" % (args.version, sha, len(setup), origin)
    release = {"version": args.version, "origin": origin, "sha256": sha, "bytes": len(setup),
               "notes": "TALRETO " + args.version, "signature": base64.b64encode(sign(key, text)).decode()}

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            path = self.path.split("?")[0]
            if path == "/api/desktop/update":
                body, kind = json.dumps(release).encode("utf-8"), "application/json"
            elif path == "/api/desktop/setup":
                body, kind = setup, "application/octet-stream"
            else:
                body, kind = b"not found", "text/plain"
            self.send_response(200 if kind != "text/plain" else 404)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(origin, "offers", args.version, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
