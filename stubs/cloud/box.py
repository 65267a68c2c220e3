# Stand-in for the Box API 2.0: api.box.com/2.0 (users/me; folders/{id}/items paged by
# limit/offset; files/{id}; files/{id}/content answering with a 302 to a pre-signed download
# address; POST folders; PUT files|folders/{id} to rename or move; DELETE, folders with
# ?recursive) and upload.box.com/api/2.0 (multipart files/content and files/{id}/content; chunked
# upload sessions with per-part and whole-file SHA-1 Digest checks, commit and abort). Items are
# known by numeric ids, the root folder is "0". Files live under ROOT/box; errors are Box's
# {"type": "error", "status", "code", "message"}.
import base64
import hashlib
import json
import os
import re
import secrets
import shutil
import time

from common import Response, Tickets, iso, js, local_path, redirect, text, write_atomic

PART_SIZE = 8 * 1024 * 1024
MIN_SESSION = 20000000     # Box refuses upload sessions for files under 20 MB


def err(status, code, message):
    return js(status, {"type": "error", "status": status, "code": code, "message": message})


class Box:
    def __init__(self, root, state, auth):
        self.root, self.auth = root, auth
        self.work = os.path.join(state, "box-sessions")
        os.makedirs(root, exist_ok=True)
        os.makedirs(self.work, exist_ok=True)
        self.tickets = Tickets()
        self.ids = {"0": ()}       # id -> path segments
        self.by_path = {(): "0"}
        self.next_id = 1000
        self.sessions = {}

    # ---- ids ----

    def _id(self, segs):
        segs = tuple(segs)
        if segs not in self.by_path:
            self.next_id += 1
            self.by_path[segs] = str(self.next_id)
            self.ids[str(self.next_id)] = segs
        return self.by_path[segs]

    def _path(self, segs):
        return local_path(self.root, list(segs)) if segs else self.root

    def _find(self, kind, item_id):
        """Segments of a live item of the given kind ("file" or "folder"), else None."""
        segs = self.ids.get(item_id)
        if segs is None or not os.path.exists(self._path(segs)):
            return None
        return segs if os.path.isdir(self._path(segs)) == (kind == "folder") else None

    def _moved(self, old, new):
        """Keeps ids with their items when a file or folder changes path."""
        for segs in [s for s in self.by_path if s[:len(old)] == old]:
            i = self.by_path.pop(segs)
            ns = tuple(new) + segs[len(old):]
            self.by_path[ns] = i
            self.ids[i] = ns

    def _obj(self, segs):
        p = self._path(segs)
        st = os.stat(p)
        o = {"id": self._id(segs), "name": segs[-1] if segs else "All Files",
             "modified_at": iso(st.st_mtime), "etag": "%d" % st.st_mtime_ns}
        if os.path.isdir(p):
            o["type"] = "folder"
            return o
        with open(p, "rb") as f:
            sha1 = hashlib.sha1(f.read()).hexdigest()
        o.update({"type": "file", "size": st.st_size, "sha1": sha1, "content_modified_at": iso(st.st_mtime)})
        return o

    @staticmethod
    def _conflict(segs):
        return err(409, "item_name_in_use", "Item with the same name already exists")

    # ---- hosts ----

    def _auth(self, req):
        """None for a live token; else Box's bare 401 with the reason in WWW-Authenticate."""
        if self.auth.bearer("box", req) is None:
            return None
        return Response(401, b"", {"WWW-Authenticate": 'Bearer realm="Service", error="invalid_token"'})

    def api(self, req, rest):
        denied = self._auth(req)
        if denied:
            return denied
        m = req.method
        if rest == "/users/me" and m == "GET":
            return js(200, {"type": "user", "id": "1", "name": "Stand-in", "login": "stand-in@box.test"})
        if rest == "/folders" and m == "POST":
            return self.create_folder(req)
        mt = re.fullmatch(r"/folders/(\d+)/items", rest)
        if mt and m == "GET":
            return self.items(req, mt.group(1))
        mt = re.fullmatch(r"/files/(\d+)/content", rest)
        if mt and m == "GET":
            segs = self._find("file", mt.group(1))
            if segs is None:
                return err(404, "not_found", "Not Found")
            return redirect(req.base + "/box/dl/" + self.tickets.issue(self._path(segs)))
        mt = re.fullmatch(r"/(files|folders)/(\d+)", rest)
        if mt:
            kind = mt.group(1)[:-1]
            segs = self._find(kind, mt.group(2))
            if segs is None:
                return err(404, "not_found", "Not Found")
            if m == "GET":
                return js(200, self._obj(segs))
            if m == "PUT":
                return self.update(req, segs)
            if m == "DELETE":
                return self.delete(req, kind, segs)
        return err(404, "not_found", "Not Found")

    def upload(self, req, rest):
        denied = self._auth(req)
        if denied:
            return denied
        m = req.method
        if rest == "/files/content" and m == "POST":
            return self.upload_simple(req, None)
        mt = re.fullmatch(r"/files/(\d+)/content", rest)
        if mt and m == "POST":
            segs = self._find("file", mt.group(1))
            return err(404, "not_found", "Not Found") if segs is None else self.upload_simple(req, segs)
        if rest == "/files/upload_sessions" and m == "POST":
            return self.session_create(req, None)
        mt = re.fullmatch(r"/files/(\d+)/upload_sessions", rest)
        if mt and m == "POST":
            segs = self._find("file", mt.group(1))
            return err(404, "not_found", "Not Found") if segs is None else self.session_create(req, segs)
        mt = re.fullmatch(r"/files/upload_sessions/(\w+)(/commit)?", rest)
        if mt:
            s = self.sessions.get(mt.group(1))
            if s is None:
                return err(404, "not_found", "Upload session not found")
            if mt.group(2) and m == "POST":
                return self.session_commit(req, mt.group(1), s)
            if not mt.group(2) and m == "PUT":
                return self.session_part(req, s)
            if not mt.group(2) and m == "DELETE":
                os.remove(s["file"])
                del self.sessions[mt.group(1)]
                return text(204, "")
        return err(404, "not_found", "Not Found")

    def download_url(self, req, rest):
        return self.tickets.serve(req, rest)

    # ---- api.box.com ----

    def items(self, req, folder_id):
        segs = self._find("folder", folder_id)
        if segs is None:
            return err(404, "not_found", "Not Found")
        limit = min(int(req.q("limit", "100")), 1000)
        offset = int(req.q("offset", "0"))
        p = self._path(segs)
        # Folders first, then files, each by name, as Box orders them by default.
        names = sorted(os.listdir(p), key=lambda n: (not os.path.isdir(os.path.join(p, n)), n))
        entries = [self._obj(segs + (n,)) for n in names[offset:offset + limit]]
        return js(200, {"total_count": len(names), "entries": entries, "offset": offset, "limit": limit})

    def create_folder(self, req):
        body = req.json() or {}
        name = body.get("name") or ""
        parent = self._find("folder", (body.get("parent") or {}).get("id", ""))
        if parent is None:
            return err(404, "not_found", "Parent folder not found")
        target = parent + (name,)
        if local_path(self.root, list(target)) is None:
            return err(400, "bad_request", "Invalid name")
        if os.path.exists(self._path(target)):
            return self._conflict(target)
        os.mkdir(self._path(target))
        return js(201, self._obj(target))

    def update(self, req, segs):
        body = req.json() or {}
        parent = segs[:-1]
        if "parent" in body:
            parent = self._find("folder", (body.get("parent") or {}).get("id", ""))
            if parent is None:
                return err(404, "not_found", "Parent folder not found")
        target = parent + (body.get("name") or segs[-1],)
        if local_path(self.root, list(target)) is None:
            return err(400, "bad_request", "Invalid name")
        if target[:len(segs)] == segs and target != segs:
            return err(400, "bad_request", "An item cannot be moved into itself")
        if target != segs:
            if os.path.exists(self._path(target)):
                return self._conflict(target)
            os.rename(self._path(segs), self._path(target))
            self._moved(segs, target)
        return js(200, self._obj(target))

    def delete(self, req, kind, segs):
        if not segs:
            return err(403, "access_denied_insufficient_permissions", "The root folder cannot be deleted")
        p = self._path(segs)
        if kind == "folder":
            if os.listdir(p) and req.q("recursive") != "true":
                return err(400, "folder_not_empty", "Cannot delete – folder not empty")
            shutil.rmtree(p)
        else:
            os.remove(p)
        return text(204, "")

    # ---- upload.box.com ----

    @staticmethod
    def _multipart(req):
        """The form fields of a multipart/form-data body: name -> bytes."""
        ct = req.headers.get("Content-Type") or ""
        m = re.search(r'boundary="?([^";]+)"?', ct)
        if not ct.startswith("multipart/form-data") or not m:
            return None
        fields = {}
        for part in req.body.split(b"--" + m.group(1).encode())[1:]:
            if part.startswith(b"--"):
                break
            head, _, data = part.partition(b"\r\n\r\n")
            name = re.search(rb'[;\s]name="?([^";\r\n]+)"?', head)
            if name:
                fields[name.group(1).decode()] = data[:-2] if data.endswith(b"\r\n") else data
        return fields

    def _store(self, target, data_file, existing):
        p = self._path(target)
        if existing is None and os.path.exists(p):
            os.remove(data_file)
            return self._conflict(target)
        os.replace(data_file, p)
        return js(201, {"total_count": 1, "entries": [self._obj(target)]})

    def upload_simple(self, req, existing):
        f = self._multipart(req)
        if f is None or "attributes" not in f or "file" not in f:
            return err(400, "bad_request", "attributes and file parts are required")
        attrs = json.loads(f["attributes"])
        if existing is None:
            parent = self._find("folder", (attrs.get("parent") or {}).get("id", ""))
            if parent is None:
                return err(404, "not_found", "Parent folder not found")
            target = parent + (attrs.get("name") or "",)
        else:
            target = existing[:-1] + (attrs.get("name") or existing[-1],)
            if target != existing and os.path.exists(self._path(target)):
                return self._conflict(target)
        if local_path(self.root, list(target)) is None:
            return err(400, "bad_request", "Invalid name")
        tmp = os.path.join(self.work, secrets.token_hex(8))
        write_atomic(tmp, f["file"])
        if existing is not None and target != existing:
            os.rename(self._path(existing), self._path(target))
            self._moved(existing, target)
        return self._store(target, tmp, existing)

    def session_create(self, req, existing):
        body = req.json() or {}
        size = int(body.get("file_size") or 0)
        if size < MIN_SESSION:
            return err(400, "file_size_too_small", "File size is less than minimum allowed for this API")
        if existing is None:
            parent = self._find("folder", body.get("folder_id", ""))
            if parent is None:
                return err(404, "not_found", "Parent folder not found")
            target = parent + (body.get("file_name") or "",)
            if local_path(self.root, list(target)) is None:
                return err(400, "bad_request", "Invalid name")
            if os.path.exists(self._path(target)):
                return self._conflict(target)
        else:
            target = existing
        sid = secrets.token_hex(16)
        f = os.path.join(self.work, sid)
        with open(f, "wb") as fh:
            fh.truncate(size)
        self.sessions[sid] = {"target": target, "existing": existing, "file": f, "size": size, "parts": {}}
        u = req.base + "/box/upload/api/2.0/files/upload_sessions/" + sid
        total_parts = (size + PART_SIZE - 1) // PART_SIZE
        return js(201, {"type": "upload_session", "id": sid, "part_size": PART_SIZE, "total_parts": total_parts,
                        "num_parts_processed": 0, "session_expires_at": iso(time.time() + 86400),
                        "session_endpoints": {"upload_part": u, "commit": u + "/commit", "abort": u,
                                              "list_parts": u + "/parts", "status": u}})

    def session_part(self, req, s):
        m = re.fullmatch(r"bytes (\d+)-(\d+)/(\d+)", req.headers.get("Content-Range") or "")
        if not m:
            return err(400, "bad_request", "Content-Range is required")
        a, b, total = (int(x) for x in m.groups())
        last = b == s["size"] - 1
        if total != s["size"] or a % PART_SIZE or b - a + 1 != len(req.body) or \
                (not last and len(req.body) != PART_SIZE) or b >= total:
            return err(416, "range_not_satisfiable", "Part range does not fit the session")
        digest = req.headers.get("Digest") or ""
        if digest != "sha=" + base64.b64encode(hashlib.sha1(req.body).digest()).decode():
            return err(412, "sha1_mismatch", "The Digest header does not match the part")
        with open(s["file"], "r+b") as f:
            f.seek(a)
            f.write(req.body)
        part = {"part_id": secrets.token_hex(4).upper(), "offset": a, "size": len(req.body),
                "sha1": hashlib.sha1(req.body).hexdigest()}
        s["parts"][a] = part
        return js(200, {"part": part})

    def session_commit(self, req, sid, s):
        parts = (req.json() or {}).get("parts") or []
        if sorted(parts, key=lambda x: x.get("offset", -1)) != [s["parts"][k] for k in sorted(s["parts"])]:
            return err(400, "bad_request", "The parts list does not match the uploaded parts")
        if sum(p["size"] for p in parts) != s["size"]:
            return err(400, "bad_request", "The parts do not cover the file")
        with open(s["file"], "rb") as f:
            whole = hashlib.sha1()
            for blk in iter(lambda: f.read(1 << 20), b""):
                whole.update(blk)
        if (req.headers.get("Digest") or "") != "sha=" + base64.b64encode(whole.digest()).decode():
            return err(422, "sha1_mismatch", "The Digest header does not match the file")
        del self.sessions[sid]
        return self._store(s["target"], s["file"], s["existing"])
