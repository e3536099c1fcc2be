#!/usr/bin/env python3
"""Stand-in for the lobby that publishes the online games; the game's lobby server is not rebuilt.

Usage: lobby.py PORT FILE. It listens on 127.0.0.1:PORT as the HTTP proxy that http_proxy points
the launcher at. A GET whose path ends in /api/servers gets {"servers": [...]}, the list read afresh
from the JSON file FILE on each request; CONNECT (the https primary URL) is refused with 502, so the
launcher falls back to the http URL; anything else gets 404.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Lobby(BaseHTTPRequestHandler):
    def do_GET(self):
        if not urlsplit(self.path).path.endswith('/api/servers'):
            return self.send_error(404)
        with open(sys.argv[2], encoding='utf-8') as f:
            body = json.dumps({'servers': json.load(f)}).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        self.send_error(502)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Lobby).serve_forever()
