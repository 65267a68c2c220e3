# Stand-in for Microsoft Graph v1.0's OneDrive endpoints (graph.microsoft.com/v1.0): /me, and
# path-addressed drive items /me/drive/root[:/path:] with /children (list, paged by $top and
# @odata.nextLink; POST creates a folder), GET/PATCH/DELETE of the item, /content (GET answers
# with a 302 to a pre-signed download address, PUT uploads) and /createUploadSession, whose
# uploadUrl takes Content-Range chunks. Files live under ROOT/onedrive; errors are Graph's
# {"error": {"code", "message"}}.
import hashlib
import os
import secrets
import shutil
import time
from urllib.parse import unquote, urlencode

from common import Tickets, iso, js, local_path, parse_iso, redirect, text, write_atomic

CHUNK_UNIT = 320 * 1024   # every upload-session chunk but the last is a multiple of 320 KiB


def err(status, code, message):
    return js(status, {"error": {"code": code, "message": message}})


class OneDrive:
    def __init__(self, root, state, auth):
        self.root, self.auth = root, auth
        self.work = os.path.join(state, "onedrive-sessions")
        os.makedirs(root, exist_ok=True)
        os.makedirs(self.work, exist_ok=True)
        self.tickets = Tickets()
        self.sessions = {}   # id -> {"segs", "file", "received", "total", "behavior", "until"}

    def _item(self, segs):
        p = local_path(self.root, segs) if segs else self.root
        st = os.stat(p)
        parent = "/drive/root:" + ("/" + "/".join(segs[:-1]) if len(segs) > 1 else "")
        it = {"id": "%X" % st.st_ino, "name": segs[-1] if segs else "root",
              "size": st.st_size if os.path.isfile(p) else 0,
              "createdDateTime": iso(st.st_ctime), "lastModifiedDateTime": iso(st.st_mtime),
              "fileSystemInfo": {"createdDateTime": iso(st.st_ctime), "lastModifiedDateTime": iso(st.st_mtime)},
              "parentReference": {"path": parent}}
        if os.path.isdir(p):
            it["folder"] = {"childCount": len(os.listdir(p))}
        else:
            sha1, sha256 = hashlib.sha1(), hashlib.sha256()
            with open(p, "rb") as f:
                for b in iter(lambda: f.read(1 << 20), b""):
                    sha1.update(b)
                    sha256.update(b)
            it["file"] = {"mimeType": "application/octet-stream",
                          "hashes": {"sha1Hash": sha1.hexdigest().upper(), "sha256Hash": sha256.hexdigest().upper()}}
        return it

    @staticmethod
    def _select(item, req):
        sel = req.q("$select")
        return {k: v for k, v in item.items() if k in sel.split(",")} if sel else item

    def api(self, req, rest):
        why = self.auth.bearer("onedrive", req)
        if why:
            return err(401, "InvalidAuthenticationToken",
                       "Access token has expired." if why == "expired" else "Access token is empty or invalid.")
        if rest == "/me":
            return js(200, {"displayName": "Stand-in", "mail": "stand-in@onedrive.test",
                            "userPrincipalName": "stand-in@onedrive.test"})
        if not rest.startswith("/me/drive/root"):
            return err(400, "BadRequest", "Unsupported segment: " + rest)
        tail = rest[len("/me/drive/root"):]
        segs = []
        if tail.startswith(":"):
            inner = tail[1:]
            enc, _, tail = inner.partition(":")
            tail = tail if _ else ""
            segs = [unquote(s) for s in enc.split("/") if s]
        if segs and local_path(self.root, segs) is None:
            return err(400, "invalidRequest", "Invalid path")
        action = {"": self.item, "/children": self.children, "/content": self.content,
                  "/createUploadSession": self.create_session}.get(tail)
        if action is None:
            return err(400, "BadRequest", "Unsupported segment: " + tail)
        return action(req, segs, rest)

    def _exists(self, segs):
        return not segs or os.path.exists(local_path(self.root, segs))

    def item(self, req, segs, rest):
        if not self._exists(segs):
            return err(404, "itemNotFound", "The resource could not be found.")
        if req.method == "GET":
            return js(200, self._select(self._item(segs), req))
        if not segs:
            return err(403, "accessDenied", "The root cannot be changed.")
        p = local_path(self.root, segs)
        if req.method == "DELETE":
            shutil.rmtree(p) if os.path.isdir(p) else os.remove(p)
            return text(204, "")
        if req.method == "PATCH":
            body = req.json() or {}
            if "fileSystemInfo" in body:
                t = parse_iso(body["fileSystemInfo"]["lastModifiedDateTime"])
                os.utime(p, (t, t))
            if "name" in body or "parentReference" in body:
                ref = (body.get("parentReference") or {}).get("path")
                if ref is None:
                    new_parent = segs[:-1]
                elif ref.startswith("/drive/root:"):
                    new_parent = [unquote(s) for s in ref[len("/drive/root:"):].split("/") if s]
                else:
                    return err(400, "invalidRequest", "Unsupported parentReference")
                target = new_parent + [body.get("name") or segs[-1]]
                tp = local_path(self.root, target)
                if tp is None:
                    return err(400, "invalidRequest", "Invalid name")
                if not self._exists(new_parent) or not os.path.isdir(local_path(self.root, new_parent) if new_parent else self.root):
                    return err(404, "itemNotFound", "The parent could not be found.")
                if target[:len(segs)] == segs:
                    return err(400, "invalidRequest", "An item cannot be moved into itself.")
                if os.path.exists(tp) and tp != p:
                    if req.q("@microsoft.graph.conflictBehavior", "fail") == "fail":
                        return err(409, "nameAlreadyExists", "An item with the same name already exists.")
                    shutil.rmtree(tp) if os.path.isdir(tp) else os.remove(tp)
                os.rename(p, tp)
                segs = target
            return js(200, self._item(segs))
        return err(405, "methodNotAllowed", req.method)

    def children(self, req, segs, rest):
        if not self._exists(segs):
            return err(404, "itemNotFound", "The resource could not be found.")
        p = local_path(self.root, segs) if segs else self.root
        if not os.path.isdir(p):
            return err(400, "invalidRequest", "The item is not a folder.")
        if req.method == "POST":
            body = req.json() or {}
            name = body.get("name") or ""
            tp = local_path(self.root, segs + [name])
            if tp is None or "folder" not in body:
                return err(400, "invalidRequest", "A folder name and facet are required.")
            if os.path.exists(tp):
                if body.get("@microsoft.graph.conflictBehavior", "fail") != "replace":
                    return err(409, "nameAlreadyExists", "An item with the same name already exists.")
                shutil.rmtree(tp) if os.path.isdir(tp) else os.remove(tp)
            os.mkdir(tp)
            return js(201, self._item(segs + [name]))
        if req.method != "GET":
            return err(405, "methodNotAllowed", req.method)
        top = min(int(req.q("$top", "200")), 1000)
        skip = int(req.q("$skiptoken", "0"))
        names = sorted(os.listdir(p))
        value = [self._select(self._item(segs + [n]), req) for n in names[skip:skip + top]]
        out = {"value": value}
        if skip + top < len(names):
            q = {k: v[0] for k, v in req.query.items()}
            q["$skiptoken"] = str(skip + top)
            out["@odata.nextLink"] = req.base + "/onedrive/graph/v1.0" + rest + "?" + urlencode(q)
        return js(200, out)

    def content(self, req, segs, rest):
        if req.method == "GET":
            p = local_path(self.root, segs) if segs else self.root
            if not segs or not os.path.isfile(p):
                return err(404, "itemNotFound", "The resource could not be found.")
            return redirect(req.base + "/onedrive/dl/" + self.tickets.issue(p))
        if req.method != "PUT" or not segs:
            return err(405, "methodNotAllowed", req.method)
        tmp = os.path.join(self.work, secrets.token_hex(8))
        write_atomic(tmp, req.body)
        return self._place(segs, tmp, req.q("@microsoft.graph.conflictBehavior", "replace"))

    def _place(self, segs, data_file, behavior):
        """Stores an upload at segs, creating missing parent folders as Graph does."""
        p = local_path(self.root, segs)
        try:
            if os.path.isdir(p) or (os.path.exists(p) and behavior == "fail"):
                return err(409, "nameAlreadyExists", "An item with the same name already exists.")
            existed = os.path.exists(p)
            try:
                os.makedirs(os.path.dirname(p), exist_ok=True)
            except (FileExistsError, NotADirectoryError):
                return err(409, "nameAlreadyExists", "A file is in the way of the path.")
            os.replace(data_file, p)
            return js(200 if existed else 201, self._item(segs))
        finally:
            if os.path.exists(data_file):
                os.remove(data_file)

    def create_session(self, req, segs, rest):
        if req.method != "POST" or not segs:
            return err(405, "methodNotAllowed", req.method)
        body = req.json() or {}
        behavior = (body.get("item") or {}).get("@microsoft.graph.conflictBehavior", "replace")
        sid = secrets.token_urlsafe(24)
        f = os.path.join(self.work, sid)
        open(f, "wb").close()
        until = time.time() + 3600
        self.sessions[sid] = {"segs": segs, "file": f, "received": 0, "total": None,
                              "behavior": behavior, "until": until}
        return js(200, {"uploadUrl": req.base + "/onedrive/up/" + sid,
                        "expirationDateTime": iso(until), "nextExpectedRanges": ["0-"]})

    def upload_url(self, req, rest):
        """The uploadUrl of a session: the address is the credential, no bearer token."""
        sid = rest.strip("/")
        s = self.sessions.get(sid)
        if s is None or time.time() > s["until"]:
            return err(404, "itemNotFound", "The upload session was not found.")
        if req.method == "DELETE":
            os.remove(s["file"])
            del self.sessions[sid]
            return text(204, "")
        if req.method != "PUT":
            return err(405, "methodNotAllowed", req.method)
        cr = (req.headers.get("Content-Range") or "").replace("bytes ", "")
        try:
            span, total = cr.split("/")
            a, b = (int(x) for x in span.split("-"))
            total = int(total)
        except ValueError:
            return err(400, "invalidRequest", "A Content-Range header is required.")
        if a != s["received"] or b - a + 1 != len(req.body) or b >= total or (s["total"] not in (None, total)):
            return err(416, "invalidRange", "Expected range %d-" % s["received"])
        if b + 1 < total and len(req.body) % CHUNK_UNIT:
            return err(400, "invalidRequest", "Chunks must be a multiple of 320 KiB.")
        with open(s["file"], "ab") as f:
            f.write(req.body)
        s["received"], s["total"] = b + 1, total
        if b + 1 < total:
            return js(202, {"expirationDateTime": iso(s["until"]), "nextExpectedRanges": ["%d-" % (b + 1)]})
        del self.sessions[sid]
        return self._place(s["segs"], s["file"], s["behavior"])

    def download_url(self, req, rest):
        return self.tickets.serve(req, rest)
