#!/usr/bin/env python3
"""Stand-in for the maker's crash-report service (Relato.Enviar posts to it).

Usage: relato-server.py [port] [folder]   (defaults: 8765, ./relatos)
Listens on 127.0.0.1, stores each POST body as <n>.txt in the folder and answers n.
"""
import http.server
import os
import sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
folder = sys.argv[2] if len(sys.argv) > 2 else "relatos"
os.makedirs(folder, exist_ok=True)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        taken = [int(f[:-4]) for f in os.listdir(folder) if f.endswith(".txt") and f[:-4].isdigit()]
        n = max(taken, default=0) + 1
        with open(os.path.join(folder, "%d.txt" % n), "wb") as f:
            f.write(body)
        reply = str(n).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
