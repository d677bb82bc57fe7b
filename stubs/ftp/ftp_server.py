#!/usr/bin/python3
# Stand-in for the support FTPS server that support/getSettings points Support_Helper to:
# Debian's pyftpdlib with implicit TLS (FluentFTP's Implicit mode) on the port that the data file gives,
# a certificate for "localhost" signed by a local CA that is made trusted by Mono (cert-sync --user),
# and the login from the backend stand-in's data file (support_ftp), the one it is started with.
# Usage: stubs/ftp/ftp_server.py [--root DIR] [--port N] [--data FILE]   (a port below 1024 needs root)
import argparse, json, os, subprocess, sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERTS = os.path.join(os.environ.get("XDG_CACHE_HOME") or os.path.expanduser("~/.cache"), "pelrovo-ftp-stand-in")


def make_certificate():
    """A local CA and a server certificate for localhost, made once; the CA is added to Mono's trust."""
    ca, key, crt = (os.path.join(CERTS, n) for n in ("ca.pem", "server.key", "server.pem"))
    if not os.path.exists(crt):
        os.makedirs(CERTS, exist_ok=True)
        ssl = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True, cwd=CERTS)
        ssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=pelroVo stand-in CA",
            "-keyout", "ca.key", "-out", "ca.pem", "-addext", "basicConstraints=critical,CA:TRUE",
            "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        ssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-keyout", "server.key", "-out", "server.csr")
        with open(os.path.join(CERTS, "server.ext"), "w") as f:
            f.write("subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\nkeyUsage=digitalSignature,keyEncipherment\n")
        ssl("x509", "-req", "-in", "server.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-CAcreateserial",
            "-days", "3650", "-extfile", "server.ext", "-out", "server.pem")
    subprocess.run(["cert-sync", "--user", ca], check=True, capture_output=True)
    return crt, key


class ImplicitTLSHandler(TLS_FTPHandler):
    """Implicit FTPS: the control connection is TLS from the first byte (no AUTH TLS)."""
    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)  # the greeting, once the handshake is done


def main():
    args = argparse.ArgumentParser()
    args.add_argument("--root", default=os.path.join(os.environ.get("TMPDIR", "/tmp"), "pelrovo-support-ftp"))
    args.add_argument("--port", type=int)
    args.add_argument("--data", default=os.path.join(HERE, "..", "backend", "backend.data.json"))
    a = args.parse_args()
    with open(a.data) as f:
        account = json.load(f)["support_ftp"]
    a.port = a.port or account["port"]
    os.makedirs(a.root, exist_ok=True)

    authorizer = DummyAuthorizer()
    authorizer.add_user(account["login"], account["password"], a.root, perm="elradfmwMT")
    ImplicitTLSHandler.certfile, ImplicitTLSHandler.keyfile = make_certificate()
    ImplicitTLSHandler.authorizer = authorizer
    ImplicitTLSHandler.tls_data_required = True
    server = FTPServer(("127.0.0.1", a.port), ImplicitTLSHandler)
    print("ready: ftps://localhost:%d/ root %s" % (a.port, a.root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
