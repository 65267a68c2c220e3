# Stand-in for the Dropbox, OneDrive (Microsoft Graph) and Box web services and their OAuth 2.0
# sign-in, for tests and local runs: one loopback HTTP server that answers the endpoints
# ObnoTra's DropboxRemoteClient, OneDriveRemoteClient, BoxRemoteClient, CloudOAuth and
# DropboxOAuth call, with files stored under a temp folder. Python 3 standard library only.
#
#   python3 server.py PORT ROOT [--access-ttl SECONDS]
#
# ROOT/<service>/ holds each account's files; ROOT/state/<service>.refresh holds a refresh token
# issued at start (the account's first grant), for a --token-file. Registered apps are read from
# the same variables ObnoTra reads: OBNOTRA_DROPBOX_APPKEY, OBNOTRA_ONEDRIVE_CLIENTID,
# OBNOTRA_BOX_CLIENTID and OBNOTRA_BOX_SECRET. Point ObnoTra at it with (P = PORT):
#   OBNOTRA_DROPBOX_AUTHZ=http://127.0.0.1:P/dropbox/www     OBNOTRA_DROPBOX_OAUTH=http://127.0.0.1:P/dropbox/api
#   OBNOTRA_DROPBOX_API=http://127.0.0.1:P/dropbox/api       OBNOTRA_DROPBOX_CONTENT=http://127.0.0.1:P/dropbox/content
#   OBNOTRA_ONEDRIVE_AUTHZ=http://127.0.0.1:P/onedrive/login/authorize
#   OBNOTRA_ONEDRIVE_TOKEN=http://127.0.0.1:P/onedrive/login/token
#   OBNOTRA_ONEDRIVE_API=http://127.0.0.1:P/onedrive/graph/v1.0
#   OBNOTRA_BOX_AUTHZ=http://127.0.0.1:P/box/account/authorize  OBNOTRA_BOX_TOKEN=http://127.0.0.1:P/box/api/oauth2/token
#   OBNOTRA_BOX_API=http://127.0.0.1:P/box/api/2.0           OBNOTRA_BOX_UPLOAD=http://127.0.0.1:P/box/upload/api/2.0
# Prints READY once listening.
import os
import sys
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import oauth      # noqa: E402
import dropbox    # noqa: E402
import graph      # noqa: E402
import box        # noqa: E402
from common import Request, text  # noqa: E402

# One lock for all state: requests are small and few, and a download's bytes are taken under it
# and sent after it is released, so a slow reader never holds anyone up.
LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    routes = []  # (prefix, handler(Request, rest) -> Response)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, fmt % args))

    def _body(self):
        # .NET sends bodies of unknown length (multipart over a stream) chunked.
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            out = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip(), 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return bytes(out)
                out += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def _serve(self):
        raw_path, _, raw_query = self.path.partition("?")
        req = Request(self.command, raw_path, urllib.parse.parse_qs(raw_query, keep_blank_values=True),
                      raw_query, self.headers, self._body(), "http://" + (self.headers.get("Host") or "127.0.0.1"))
        resp = None
        for prefix, fn in self.routes:
            if raw_path == prefix or raw_path.startswith(prefix + "/"):
                with LOCK:
                    try:
                        resp = fn(req, raw_path[len(prefix):])
                    except Exception as ex:  # a stand-in bug shows as a 500 with its text
                        resp = text(500, "stand-in error: %r" % ex)
                break
        if resp is None:
            resp = text(404, "no such endpoint: " + raw_path)
        self.send_response(resp.status)
        for k, v in resp.headers.items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(resp.body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(resp.body)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = _serve


def main():
    port, root = int(sys.argv[1]), sys.argv[2]
    ttl = int(sys.argv[sys.argv.index("--access-ttl") + 1]) if "--access-ttl" in sys.argv else None
    state = os.path.join(root, "state")
    os.makedirs(state, exist_ok=True)
    auth = oauth.AuthServer(ttl)
    dbx = dropbox.Dropbox(os.path.join(root, "dropbox"), state, auth)
    od = graph.OneDrive(os.path.join(root, "onedrive"), state, auth)
    bx = box.Box(os.path.join(root, "box"), state, auth)
    for name in ("dropbox", "onedrive", "box"):
        with open(os.path.join(state, name + ".refresh"), "w") as f:
            f.write(auth.seed(name) + "\n")
    Handler.routes = [
        ("/dropbox/www/oauth2/authorize", lambda r, _: auth.authorize("dropbox", r)),
        ("/dropbox/api/oauth2/token", lambda r, _: auth.token("dropbox", r)),
        ("/dropbox/api", dbx.api),
        ("/dropbox/content", dbx.content),
        ("/onedrive/login/authorize", lambda r, _: auth.authorize("onedrive", r)),
        ("/onedrive/login/token", lambda r, _: auth.token("onedrive", r)),
        ("/onedrive/graph/v1.0", od.api),
        ("/onedrive/up", od.upload_url),
        ("/onedrive/dl", od.download_url),
        ("/box/account/authorize", lambda r, _: auth.authorize("box", r)),
        ("/box/api/oauth2/token", lambda r, _: auth.token("box", r)),
        ("/box/api/2.0", bx.api),
        ("/box/upload/api/2.0", bx.upload),
        ("/box/dl", bx.download_url),
    ]
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("READY", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
