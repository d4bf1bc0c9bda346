#!/usr/bin/env python3
"""Stand-in for the site: an HTTP server on 127.0.0.1 (port in the first argument, default
8080) that takes the launcher's form posts to /api/launcher/kapanma, prints each report (surum,
metin) and answers 200."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs


class Site(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/launcher/kapanma":
            self.send_error(404)
            return
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        print("kapanma raporu, surum:", form.get("surum", [""])[0], flush=True)
        print(form.get("metin", [""])[0], flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Site).serve_forever()
