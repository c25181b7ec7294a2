#!/usr/bin/env python3
"""Stand-in for the cloud instance metadata service (IMDS), as Imds reads it, on 127.0.0.1.

PUT /latest/api/token with the TTL header issues a token; GET /latest/meta-data/instance-id
answers with the instance id given at start, to a request without a token (IMDSv1) or with a
token this stand-in issued. Any other token gets 401, and with --v2-only so does a request
without one. Prints its base URL on the first line, for RALTALIO_IMDS.

    python3 stubs/imds.py --instance-id i-0123456789abcdef0 [--port 8169] [--v2-only]
"""
import argparse
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TTL = "X-aws-ec2-metadata-token-ttl-seconds"
TOKEN = "X-aws-ec2-metadata-token"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text=""):
        body = text.encode("ascii")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_PUT(self):
        if self.path != "/latest/api/token":
            return self.answer(404)
        if not (self.headers.get(TTL) or "").isdigit():
            return self.answer(400)
        token = secrets.token_urlsafe(32)
        self.server.tokens.add(token)
        self.answer(200, token)

    def do_GET(self):
        if self.path != "/latest/meta-data/instance-id":
            return self.answer(404)
        token = self.headers.get(TOKEN)
        if token is None and self.server.v2_only or token is not None and token not in self.server.tokens:
            return self.answer(401)
        self.answer(200, self.server.instance_id)

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--instance-id", required=True)
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--v2-only", action="store_true")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.instance_id, server.v2_only, server.tokens = a.instance_id, a.v2_only, set()
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
