#!/usr/bin/env python3
"""Stand-in for the remote monitoring server (not the real one).

Listens on 127.0.0.1, accepts POST /api/push with a JSON body (what DataBridge sends: siteId,
timestamp and the channels' statistics), prints each body and appends it, one line each, to a file.
Usage: stubs/RemoteServer/serve.py [port, default 8090] [file, default pushes.jsonl]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
FILE = sys.argv[2] if len(sys.argv) > 2 else "pushes.jsonl"


class PushHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/push":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            push = json.loads(body)
        except ValueError:
            self.send_error(400, "not JSON")
            return
        line = json.dumps(push, ensure_ascii=False)
        print(line, flush=True)
        with open(FILE, "a", encoding="utf-8") as out:
            out.write(line + "\n")
        self.send_response(204)
        self.end_headers()


if __name__ == "__main__":
    print(f"Receiving pushes on http://127.0.0.1:{PORT}/api/push, kept in {FILE}", flush=True)
    HTTPServer(("127.0.0.1", PORT), PushHandler).serve_forever()
