"""Stand-in for the site www.toolvendor.example, which can't be reached from here.

Serves it on 127.0.0.1 at the port given as the one argument; the program reaches it through
http_proxy=http://127.0.0.1:PORT. GET serves the files under www/, POST lists the posted form.
"""
import html
import mimetypes
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, content_type, body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        # A request through a proxy names the absolute URL, one straight to the site a path.
        path = urlsplit(self.path).path
        file = os.path.join(ROOT, path.lstrip("/") or "index.html")
        if os.path.isfile(file):
            with open(file, "rb") as f:
                self.answer(200, mimetypes.guess_type(file)[0] or "application/octet-stream", f.read())
        else:
            self.answer(404, "text/plain", ("No such file: %s\n" % path).encode())

    def do_POST(self):
        form = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        fields = "".join("<li>%s = %s</li>" % (html.escape(name), html.escape(value))
                         for name, value in parse_qsl(form))
        self.answer(200, "text/html", ("<html><body><ul>%s</ul></body></html>\n" % fields).encode())


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
