"""Stand-in for the TALRETO Python backend (the real one is not part of this project).

Built into TALRETO.pyz as a zipapp. It serves the studio pages as plain text on a loopback port,
writes that address to --ready-file (or its failure to the ".error" file beside it), answers the
four job status endpoints with the state in TALRETO_BACKEND_STATE (default "idle"), and creates
program project folders for the desktop bridge, which must send the TALRETO_NATIVE_WRITE_TOKEN.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGES = {"/": "Обзор", "/overview": "Обзор", "/live": "Голосовой эфир", "/settings": "Настройки",
         "/chat": "Чат", "/welcome": "Добро пожаловать"}
STATUS = ("/api/status", "/api/video-status", "/api/mix/status", "/api/talreto/chat-status")
projects = {}


def summary(body, create):
    key = (str(body.get("chat_id")), str(body.get("program_id")))
    if key in projects and ("destination" not in body or create):
        target = projects[key]
        if create:
            os.makedirs(target, exist_ok=True)
        return {"state": "created", "target": target, "destination": os.path.dirname(target)}
    if "destination" not in body:
        return {"state": "missing"}
    if key in projects:
        target = projects[key]
    elif body.get("destination"):
        target = os.path.join(body["destination"], "program-" + key[1])
    else:
        raise ValueError("Выберите папку проекта.")
    if create:
        os.makedirs(target, exist_ok=True)
        with open(os.path.join(target, "program.json"), "w", encoding="utf-8") as out:
            json.dump({"chat_id": key[0], "program_id": key[1]}, out)
        projects[key] = target
        return {"state": "created", "target": target, "destination": os.path.dirname(target)}
    return {"state": "preview", "target": target, "destination": os.path.dirname(target),
            "revision": key in projects, "artifact_name": "program.json"}


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, data, kind="application/json"):
        body = (json.dumps(data) if kind == "application/json" else data).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path in STATUS:
            self.answer(200, {"state": os.environ.get("TALRETO_BACKEND_STATE", "idle")})
        elif path in PAGES:
            self.answer(200, "TALRETO — " + PAGES[path] + " (" + path + ")", "text/plain")
        else:
            self.answer(404, "not found", "text/plain")

    def do_POST(self):
        path = self.path.split("?")[0]
        if path not in ("/api/talreto/program-summary", "/api/talreto/create-program"):
            return self.answer(404, {"error": "not found"})
        if self.headers.get("Authorization") != "Bearer " + self.server.token:
            return self.answer(401, {"error": "Нет доступа."})
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            self.answer(200, summary(body, path.endswith("create-program")))
        except (ValueError, OSError) as error:
            self.answer(400, {"error": str(error)})

    def log_message(self, fmt, *args):
        print(self.address_string(), fmt % args, flush=True)


def main():
    ready = sys.argv[sys.argv.index("--ready-file") + 1]
    try:
        token = os.environ["TALRETO_NATIVE_WRITE_TOKEN"]
        if not os.environ.get("TALRETO_WEB_KEY"):
            raise KeyError("TALRETO_WEB_KEY")
        server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("TALRETO_BACKEND_PORT", "0"))), Handler)
    except (KeyError, OSError) as error:
        with open(ready + ".error", "w", encoding="utf-8") as out:
            out.write("Служба TALRETO не запустилась: " + str(error))
        sys.exit(1)
    server.token = token
    url = "http://127.0.0.1:%d/" % server.server_address[1]
    with open(ready, "w", encoding="utf-8") as out:
        out.write(url)
    print("TALRETO backend stand-in at", url, flush=True)
    server.serve_forever()


main()
