#!/usr/bin/env python3
"""Stand-in for the media server media.companion.example, which cannot be reached here.

Serves a folder (by default stubs/media beside this script) over HTTPS on port 443 as
media.companion.example on this machine: maps that name to 127.0.0.1 in /etc/hosts, makes a
throwaway certificate authority and a server certificate for the name with openssl, has the
system trust the authority (update-ca-certificates; Debian's ca-certificates-mono hook passes
it on to Mono) and serves the folder's files, 404 for anything else. Needs root.

    sudo python3 stubs/media-server.py [folder]
"""
import functools
import http.server
import os
import shutil
import ssl
import subprocess
import sys
import tempfile

HOST = "media.companion.example"
folder = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "media"))

with open("/etc/hosts") as hosts:
    mapped = HOST in hosts.read().split()
if not mapped:
    with open("/etc/hosts", "a") as hosts:
        hosts.write("127.0.0.1 " + HOST + "\n")

work = tempfile.mkdtemp()


def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, cwd=work, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=media stand-in CA", "-keyout", "ca.key", "-out", "ca.crt")
openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + HOST, "-keyout", "server.key", "-out", "server.csr")
with open(os.path.join(work, "san.ext"), "w") as ext:
    ext.write("subjectAltName=DNS:" + HOST + "\n")
openssl("x509", "-req", "-days", "2", "-in", "server.csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial", "-extfile", "san.ext", "-out", "server.crt")
shutil.copy(os.path.join(work, "ca.crt"), "/usr/local/share/ca-certificates/media-companion-stand-in.crt")
subprocess.run(["update-ca-certificates"], check=True, stdout=subprocess.DEVNULL)


class Handler(http.server.SimpleHTTPRequestHandler):
    def list_directory(self, path):
        self.send_error(404)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(Handler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(work, "server.crt"), os.path.join(work, "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving " + folder + " at https://" + HOST + "/", flush=True)
server.serve_forever()
