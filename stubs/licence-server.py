#!/usr/bin/env python3
"""Stand-in for BrisaZo's licence server, for tests and sandbox runs only.

python3 stubs/licence-server.py PORT  listens on 127.0.0.1:PORT, prints each request line,
and refuses every request with 403: it never takes a seat back or grants anything."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        print(self.requestline, flush=True)
        self.send_response(403)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse)
print("listening on 127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
