#!/usr/bin/env python3
"""Stand-in for a network (raw TCP, port 9100) receipt printer.

Listens on 127.0.0.1 and writes the bytes of each connection to a file of its own,
FOLDER/job-NNNN.bin, numbered in the order the connections arrive.
Usage: printer_server.py FOLDER [PORT]   (PORT defaults to 9100)
"""
import os, socketserver, sys, threading

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 9100
os.makedirs(folder, exist_ok=True)
lock = threading.Lock()
count = [0]


class Job(socketserver.BaseRequestHandler):
    def handle(self):
        with lock:
            count[0] += 1
            path = os.path.join(folder, "job-%04d.bin" % count[0])
        with open(path + ".part", "wb") as f:
            while True:
                data = self.request.recv(65536)
                if not data:
                    break
                f.write(data)
        os.replace(path + ".part", path)


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", port), Job) as server:
    print("printer stand-in on 127.0.0.1:%d, jobs in %s" % (port, folder), flush=True)
    server.serve_forever()
