# A web server that answers every request with "307 Temporary Redirect" to TARGET + the same path.
# Usage: redirect.py PORT TARGET
import http.server, sys

port, target = int(sys.argv[1]), sys.argv[2].rstrip("/")

class Redirect(http.server.BaseHTTPRequestHandler):
    def answer(self):
        n = int(self.headers.get("Content-Length") or 0)
        if n:
            self.rfile.read(n)
        self.send_response(307)
        self.send_header("Location", target + self.path)
        self.send_header("Content-Length", "0")
        self.end_headers()

    do_GET = do_HEAD = do_PUT = do_DELETE = do_PROPFIND = do_MKCOL = do_MOVE = answer

http.server.ThreadingHTTPServer(("127.0.0.1", port), Redirect).serve_forever()
