#!/usr/bin/env python3
"""Stand-in receipt printer (not part of Dorvivo): a raw TCP "port 9100" printer on 127.0.0.1.

Appends every byte it receives to FILE, so that what the bridge prints can be read back.
    python3 stubs/printer/printer.py FILE [PORT]      (PORT: 9100 by default)
"""
import socket
import sys

out, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 9100
server = socket.create_server(("127.0.0.1", port))
print(f"imprimante de substitution sur 127.0.0.1:{port} -> {out}", flush=True)
while True:
    conn, _ = server.accept()
    with conn, open(out, "ab") as f:
        while data := conn.recv(65536):
            f.write(data)
            f.flush()
