"""Writes the installer's embedded payload: Base (a zip of the built studio folder), Index (its
files as "sha256<TAB>size<TAB>name") and Plan (one "kind<TAB>label<TAB>name<TAB>size<TAB>sha256<TAB>url"
line per download part, made from the stand-in parts in stubs/setup-parts).

    python3 payload.py <studio folder> <parts folder> <parts url> <output folder>
"""
import hashlib
import os
import sys
import zipfile

studio, parts, url, out = sys.argv[1:5]
SKIP = ("logs/", "TALRETO.files", "mono_crash.")
names = sorted(os.path.relpath(os.path.join(top, name), studio).replace(os.sep, "/")
               for top, _, files in os.walk(studio) for name in files)
names = [name for name in names if not name.startswith(SKIP) and not name.endswith(".pdb")]
os.makedirs(os.path.join(out, "parts"), exist_ok=True)
index = []
with zipfile.ZipFile(os.path.join(out, "TALRETO.Base"), "w", zipfile.ZIP_DEFLATED) as base:
    for name in names:
        data = open(os.path.join(studio, name), "rb").read()
        base.writestr(name, data)
        index.append("%s\t%d\t%s" % (hashlib.sha256(data).hexdigest(), len(data), name))
plan = []
for part in sorted(os.listdir(parts)):
    archive = os.path.join(out, "parts", part + ".zip")
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as packed:
        for top, _, files in os.walk(os.path.join(parts, part)):
            for name in sorted(files):
                path = os.path.join(top, name)
                packed.write(path, os.path.relpath(path, os.path.join(parts, part)).replace(os.sep, "/"))
    data = open(archive, "rb").read()
    plan.append("zip\t%s\t%s\t%d\t%s\t%s%s.zip" % (part, part, len(data), hashlib.sha256(data).hexdigest(), url, part))
open(os.path.join(out, "TALRETO.Index"), "w").write("\n".join(index) + "\n")
open(os.path.join(out, "TALRETO.Plan"), "w").write("\n".join(plan) + "\n")
