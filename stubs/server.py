#!/usr/bin/env python3
"""Stand-in for the update server https://updates.example/: a small HTTPS file server on
127.0.0.1:443 (updates.example points there through /etc/hosts) serving the folder that
stubs/setup fills with the sample update data.

usage: server.py ROOT CERT KEY
"""
import functools
import http.server
import ssl
import sys

root, cert, key = sys.argv[1:4]
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
