#!/usr/bin/env python3
"""Stand-in for the kiosk's licence server (fixed in code as http://203.0.113.10:8090,
Lic.cs:15 and Program.cs:386), which always refuses.

Listens on 127.0.0.1 and answers the POST JSON calls the kiosk makes:
  /api/report, /api/plans, /api/license/request, /api/order, /api/provider/paid
      -> {"ok":false,"msg":"refused"}   (no licence, no plans, no order, no payment)
  /api/order/status
      -> {"ok":true,"paid":false}       (never paid)
Any other path gets 404. Each request (path and body) is logged to stderr.
Point the kiosk at it with the environment variable LIC_SERVER=http://127.0.0.1:PORT.
Usage: licence_server.py PORT
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSED = ("/api/report", "/api/plans", "/api/license/request", "/api/order", "/api/provider/paid")


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace") if length else ""
        path = self.path.split("?", 1)[0].rstrip("/")
        sys.stderr.write("%s %s %s\n" % (self.command, path, body))
        if path in REFUSED:
            reply, status = {"ok": False, "msg": "refused"}, 200
        elif path == "/api/order/status":
            reply, status = {"ok": True, "paid": False}, 200
        else:
            reply, status = {"ok": False, "msg": "not found"}, 404
        data = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_GET = answer

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
