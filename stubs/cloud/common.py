# Shared pieces of the cloud stand-in (server.py): request/response records, JSON and ranged file
# replies, safe mapping of service paths into the temp folder, timestamps, and short-lived
# pre-signed download addresses such as OneDrive and Box hand out for file content.
import json
import os
import re
import secrets
import time
from datetime import datetime, timezone


class Request:
    def __init__(self, method, path, query, raw_query, headers, body, base):
        self.method, self.path, self.query, self.raw_query = method, path, query, raw_query
        self.headers, self.body, self.base = headers, body, base

    def q(self, name, default=None):
        v = self.query.get(name)
        return v[0] if v else default

    def json(self):
        return json.loads(self.body.decode("utf-8")) if self.body.strip() else None

    def form(self):
        from urllib.parse import parse_qs
        return {k: v[0] for k, v in parse_qs(self.body.decode("ascii"), keep_blank_values=True).items()}


class Response:
    def __init__(self, status, body=b"", headers=None):
        self.status, self.body, self.headers = status, body, dict(headers or {})


def js(status, obj, headers=None):
    h = {"Content-Type": "application/json"}
    h.update(headers or {})
    return Response(status, json.dumps(obj).encode("utf-8"), h)


def text(status, msg):
    return Response(status, msg.encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"})


def redirect(location):
    return Response(302, b"", {"Location": location})


def local_path(root, segments):
    """The file under root for the given path segments; None for a segment that could escape."""
    for s in segments:
        if s in ("", ".", "..") or "/" in s or "\\" in s or "\0" in s:
            return None
    return os.path.join(root, *segments)


def iso(ts):
    return datetime.fromtimestamp(ts, timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def parse_iso(s):
    return datetime.fromisoformat(s.replace("Z", "+00:00")).timestamp()


def write_atomic(path, data):
    tmp = path + ".part-" + secrets.token_hex(4)
    with open(tmp, "wb") as f:
        f.write(data)
    os.replace(tmp, path)


def file_reply(path, range_header, extra_headers=None):
    """The file's bytes, or the part a "Range: bytes=a-[b]" header asks for (206)."""
    size = os.path.getsize(path)
    headers = {"Content-Type": "application/octet-stream", "Accept-Ranges": "bytes"}
    headers.update(extra_headers or {})
    m = re.fullmatch(r"bytes=(\d+)-(\d*)", (range_header or "").strip())
    with open(path, "rb") as f:
        if not m:
            return Response(200, f.read(), headers)
        start = int(m.group(1))
        end = min(int(m.group(2)), size - 1) if m.group(2) else size - 1
        if start >= size or end < start:
            headers["Content-Range"] = "bytes */%d" % size
            return Response(416, b"", headers)
        f.seek(start)
        headers["Content-Range"] = "bytes %d-%d/%d" % (start, end, size)
        return Response(206, f.read(end - start + 1), headers)


class Tickets:
    """Pre-signed download addresses: a random name standing for one file for ten minutes."""

    def __init__(self):
        self._t = {}

    def issue(self, path):
        t = secrets.token_urlsafe(24)
        self._t[t] = (path, time.time() + 600)
        return t

    def serve(self, req, rest):
        path, until = self._t.get(rest.strip("/"), (None, 0))
        if path is None or time.time() > until or not os.path.isfile(path):
            return text(404, "download link unknown or expired")
        return file_reply(path, req.headers.get("Range"))
