#!/usr/bin/env python3
"""Stand-in for the dispatch server, which these machines lack; not the real server.

Listens on 127.0.0.1 at the port given first on the command line. GET /status?id=... answers 200
and logs the id; POST /message?id=... saves the body as a new file in the folder given second
(default: ./received), logs the id and the file's name and answers 200.
Usage: python3 stubs/dispatch_server.py PORT [FOLDER]
"""
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

FOLDER = sys.argv[2] if len(sys.argv) > 2 else 'received'


class Handler(BaseHTTPRequestHandler):
    def route(self, path):
        url = urlsplit(self.path)
        if url.path != path:
            self.send_response(404)
            self.end_headers()
            return None
        return parse_qs(url.query).get('id', [''])[0]

    def answer(self):
        self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()

    def do_GET(self):
        api_key = self.route('/status')
        if api_key is not None:
            self.log_message('heartbeat from id %r', api_key)
            self.answer()

    def do_POST(self):
        api_key = self.route('/message')
        if api_key is None:
            return
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        os.makedirs(FOLDER, exist_ok=True)
        name = os.path.join(FOLDER, uuid.uuid4().hex)
        with open(name, 'wb') as file:
            file.write(body)
        self.log_message('message from id %r saved as %s', api_key, name)
        self.answer()


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
