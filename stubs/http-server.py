#!/usr/bin/env python3
# Stand-in for the web services a host calls through ServidorMMHttpClient: listens on 127.0.0.1 at
# the port given on its command line and answers GET and POST with the method and path, the
# Content-Type, SOAPAction and X-* headers it got, a blank line and the request body, as UTF-8 text.
# A path that starts with a three-digit number, as /404, answers with that status.
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class EchoHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        lines = [self.command + " " + self.path]
        lines += [name + ": " + value for name, value in self.headers.items()
                  if name.lower() in ("content-type", "soapaction") or name.lower().startswith("x-")]
        answer = ("\r\n".join(lines) + "\r\n\r\n").encode() + body
        status = self.path[1:4]
        self.send_response(int(status) if status.isdigit() else 200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    do_POST = do_GET


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), EchoHandler).serve_forever()
