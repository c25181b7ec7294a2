#!/usr/bin/env python3
"""Stand-in for NorlaNor's endpoint, over plain HTTP on 127.0.0.1, as EndpointClient calls it.

Each POST carries a JSON object with "protocol": 1 and is answered with one. The management calls
customer-managed and norlanor-managed record, per instanceId, the call received, in the JSON file
given with --state. A body without protocol 1 gets 400, a call it does not know 404. Prints its
base URL on the first line.

    python3 stubs/endpoint.py --state /tmp/endpoint-state.json [--port 8170]
"""
import argparse
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MANAGEMENT = ("customer-managed", "norlanor-managed")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        call = self.path.rstrip("/").rsplit("/", 1)[-1]
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        except ValueError:
            body = None
        if not isinstance(body, dict) or body.get("protocol") != 1 or isinstance(body.get("protocol"), bool):
            return self.answer(400, {"protocol": 1, "error": "not protocol 1"})
        if call not in MANAGEMENT:
            return self.answer(404, {"protocol": 1, "error": "unknown call " + call})
        instance = body.get("instanceId")
        if not isinstance(instance, str) or not instance:
            return self.answer(400, {"protocol": 1, "error": "instanceId missing"})
        with self.server.lock:
            state = self.server.load()
            state[instance] = call
            with open(self.server.state + ".tmp", "w") as f:
                json.dump(state, f)
            os.replace(self.server.state + ".tmp", self.server.state)
        self.answer(200, {"protocol": 1, "instanceId": instance, "managed": call})

    def log_message(self, *args):
        pass


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--state", required=True)
    p.add_argument("--port", type=int, default=0)
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.state, server.lock = a.state, threading.Lock()
    server.load = lambda: json.load(open(server.state)) if os.path.exists(server.state) else {}
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
