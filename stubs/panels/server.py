# Stand-in for the hosting panels ObnoTra talks to over HTTP: the DirectAdmin API, cPanel's UAPI
# and WHM's JSON API, the Plesk REST API and the HestiaCP API, for tests and local runs: one
# loopback HTTP server answering only the endpoints DirectAdminApi, CPanelApi, PleskApi and
# HestiaImporter call, and (with --ftp-port) the panels' FTP server, which logs in the FTP
# accounts those APIs create. Python 3 standard library; the FTP part needs pyftpdlib.
#
#   python3 server.py PORT ROOT [--ftp-port N [--tls CERT KEY]]
#
# ROOT/panels.json holds the logins, sites and FTP accounts (written with the logins and sites of
# common.SEED when missing); ROOT/files/<server path> holds the sites' files. Answers are plain
# HTTP: connect with https off (SelfTest's --http). Prints READY once listening.
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import cpanel       # noqa: E402
import directadmin  # noqa: E402
import hestia       # noqa: E402
import plesk        # noqa: E402
from common import LOCK, Request, Store, text  # noqa: E402


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    store = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, fmt % args))

    def _serve(self):
        path, _, query = self.path.partition("?")
        n = int(self.headers.get("Content-Length") or 0)
        req = Request(self.command, path, query, self.headers, self.rfile.read(n) if n else b"")
        resp = None
        with LOCK:
            try:
                for panel in (directadmin, cpanel, plesk, hestia):
                    resp = panel.handle(self.store, req)
                    if resp is not None:
                        break
            except Exception as ex:  # a stand-in bug shows as a 500 with its text
                resp = text(500, "stand-in error: %r" % ex)
        resp = resp or text(404, "no such endpoint: " + path)
        self.send_response(resp.status)
        self.send_header("Content-Type", resp.ctype)
        self.send_header("Content-Length", str(len(resp.body)))
        self.end_headers()
        self.wfile.write(resp.body)

    do_GET = do_POST = _serve


def main():
    port, root = int(sys.argv[1]), sys.argv[2]
    os.makedirs(root, exist_ok=True)
    Handler.store = Store(root)
    ftp = None
    if "--ftp-port" in sys.argv:
        import ftpd
        i = sys.argv.index("--ftp-port")
        tls = sys.argv[sys.argv.index("--tls") + 1:sys.argv.index("--tls") + 3] if "--tls" in sys.argv else [None, None]
        ftp = ftpd.server(Handler.store, int(sys.argv[i + 1]), *tls)
    # The FTP port is bound before the HTTP port, so whoever waits for the HTTP port finds both.
    http = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("READY", flush=True)
    if ftp:
        threading.Thread(target=http.serve_forever, daemon=True).start()
        ftp.serve_forever()
    else:
        http.serve_forever()


if __name__ == "__main__":
    main()
