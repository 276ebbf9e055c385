#!/usr/bin/env python3
"""Stand-in for the error-report endpoints that ErrorReporting.Flush posts to (servers that can't be
had here): HTTPS on 127.0.0.1, ports 443 and 2053, with the certificate that stubs/collector-setup
makes. POST /api/client/errors with a JSON body is stored as one line in $COLLECTOR_EVENTS and
answered 202; a body that isn't JSON gets 400, any other path 404."""
import json, os, ssl, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
EVENTS = os.environ.get("COLLECTOR_EVENTS", os.path.join(HERE, "state", "collector-events"))
CERT = os.environ.get("COLLECTOR_CERT", os.path.join(HERE, "bin", "collector.pem"))
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code):
        self.send_response(code)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/client/errors":
            return self.answer(404)
        try:
            event = json.loads(body.decode("utf-8"))
        except ValueError:
            return self.answer(400)
        with lock, open(EVENTS, "a", encoding="utf-8") as store:
            store.write(json.dumps(event, ensure_ascii=False) + "\n")
        self.answer(202)

    def do_GET(self):
        self.answer(404)


def serve(port):
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    return threading.Thread(target=server.serve_forever)


if __name__ == "__main__":
    os.makedirs(os.path.dirname(EVENTS), exist_ok=True)
    threads = [serve(443), serve(2053)]
    for thread in threads:
        thread.start()
    for thread in threads:
        thread.join()
