#!/usr/bin/env python3
# Stand-in registration server for 002_RegisterProduct (stub, not the real server).
# It reads the registration form that SubmitRegistration posts and always refuses it with
# HTTP 403, so no activation code is ever issued. Loopback only.
# Usage: python3 stubs/registration_server.py [port]   (port 0 or none picks a free one)
# It prints the URL to use as REGISTRATION_URL, then serves until stopped.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8"))
        code = form.get("code", [""])[0]
        body = ("Registration refused: code %s (version %s) is not accepted by this server."
                % (code or "(none)", form.get("version", ["?"])[0])).encode("utf-8")
        self.send_response(403, "Forbidden")
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write("registration stub: " + (format % args) + "\n")


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print("http://127.0.0.1:%d/reg/reg3.php" % server.server_port, flush=True)
server.serve_forever()
