# Stand-in for the Dropbox HTTP API v2: api.dropboxapi.com (users/get_current_account,
# files/list_folder and /continue, get_metadata, create_folder_v2, delete_v2, move_v2) and
# content.dropboxapi.com (files/download with Range, files/upload, files/upload_session/start,
# append_v2, finish). Files live under ROOT/dropbox; errors come as Dropbox sends them: 409 with
# an error_summary such as "path/not_found/..", 401 for a missing, unknown or expired token.
import base64
import hashlib
import json
import os
import secrets
import shutil

from common import file_reply, iso, js, local_path, text, write_atomic

PAGE = 2000          # list_folder entries per page, Dropbox's own upper bound
SIMPLE_LIMIT = 150 * 1024 * 1024   # files/upload takes at most 150 MiB


def content_hash(path):
    """Dropbox's content_hash: SHA-256 over the SHA-256 of each 4 MiB block."""
    blocks = hashlib.sha256()
    with open(path, "rb") as f:
        while True:
            b = f.read(4 * 1024 * 1024)
            if not b:
                break
            blocks.update(hashlib.sha256(b).digest())
    return blocks.hexdigest()


class Failure(Exception):
    def __init__(self, summary, error=None, status=409):
        super().__init__(summary)
        self.summary, self.error, self.status = summary, error or {}, status


class Dropbox:
    def __init__(self, root, state, auth):
        self.root, self.auth = root, auth
        self.work = os.path.join(state, "dropbox-sessions")
        os.makedirs(root, exist_ok=True)
        os.makedirs(self.work, exist_ok=True)
        self.sessions = {}   # session_id -> {"file", "offset", "closed"}

    # ---- paths and metadata ----

    def _local(self, path):
        if path in ("", "/"):
            return self.root
        if not isinstance(path, str) or not path.startswith("/") or path.endswith("/"):
            raise Failure("path/malformed_path/", status=400)
        p = local_path(self.root, path[1:].split("/"))
        if p is None:
            raise Failure("path/malformed_path/", status=400)
        return p

    def _meta(self, path):
        p = self._local(path)
        st = os.stat(p)
        name = os.path.basename(p)
        m = {"name": name, "path_lower": path.lower(), "path_display": path, "id": "id:%x" % st.st_ino}
        if os.path.isdir(p):
            m[".tag"] = "folder"
            return m
        m.update({".tag": "file", "size": st.st_size, "client_modified": iso(st.st_mtime),
                  "server_modified": iso(st.st_mtime), "rev": "%x" % st.st_mtime_ns,
                  "content_hash": content_hash(p), "is_downloadable": True})
        return m

    def _lookup(self, path, tag="path"):
        p = self._local(path)
        if path in ("", "/") or not os.path.exists(p):
            raise Failure(tag + "/not_found/", {".tag": tag, tag: {".tag": "not_found"}})
        return p

    def _parent_dirs(self, path, tag="path"):
        """Creates the missing folders above path, as Dropbox does; a file in the way conflicts."""
        parent = os.path.dirname(self._local(path))
        try:
            os.makedirs(parent, exist_ok=True)
        except (FileExistsError, NotADirectoryError):
            raise Failure(tag + "/conflict/file/")
        if not os.path.isdir(parent):
            raise Failure(tag + "/conflict/file/")

    # ---- hosts ----

    def _call(self, req, fn, arg):
        why = self.auth.bearer("dropbox", req)
        if why:
            tag = "expired_access_token" if why == "expired" else "invalid_access_token"
            return js(401, {"error_summary": tag + "/", "error": {".tag": tag}})
        try:
            return fn(arg, req)
        except Failure as f:
            if f.status == 400:
                return text(400, "Error in call to API function: " + f.summary)
            return js(f.status, {"error_summary": f.summary, "error": f.error})

    def api(self, req, route):
        fn = {"/2/users/get_current_account": self.account, "/2/files/list_folder": self.list_folder,
              "/2/files/list_folder/continue": self.list_continue, "/2/files/get_metadata": self.get_metadata,
              "/2/files/create_folder_v2": self.create_folder, "/2/files/delete_v2": self.delete,
              "/2/files/move_v2": self.move}.get(route)
        if fn is None or req.method != "POST":
            return text(404, "Unknown API function: " + route)
        if (req.headers.get("Content-Type") or "").split(";")[0] != "application/json":
            return text(400, "Bad HTTP \"Content-Type\" header: expected application/json")
        try:
            arg = req.json()
        except ValueError:
            return text(400, "request body: could not decode input as JSON")
        return self._call(req, fn, arg)

    def content(self, req, route):
        fn = {"/2/files/download": self.download, "/2/files/upload": self.upload,
              "/2/files/upload_session/start": self.session_start,
              "/2/files/upload_session/append_v2": self.session_append,
              "/2/files/upload_session/finish": self.session_finish}.get(route)
        if fn is None or req.method != "POST":
            return text(404, "Unknown API function: " + route)
        if route != "/2/files/download" and (req.headers.get("Content-Type") or "") != "application/octet-stream":
            return text(400, "Bad HTTP \"Content-Type\" header: expected application/octet-stream")
        raw = req.headers.get("Dropbox-API-Arg")
        try:
            raw.encode("ascii")
            arg = json.loads(raw)
        except (AttributeError, UnicodeEncodeError, ValueError):
            return text(400, "Bad Dropbox-API-Arg header")
        return self._call(req, fn, arg)

    # ---- api.dropboxapi.com ----

    def account(self, arg, req):
        return js(200, {"account_id": "dbid:stand-in", "email": "stand-in@dropbox.test",
                        "name": {"display_name": "Stand-in"}, "email_verified": True})

    def _page(self, path, after, limit):
        p = self._local(path)
        if not os.path.exists(p):
            raise Failure("path/not_found/", {".tag": "path", "path": {".tag": "not_found"}})
        if not os.path.isdir(p):
            raise Failure("path/not_folder/", {".tag": "path", "path": {".tag": "not_folder"}})
        names = sorted(n for n in os.listdir(p) if after is None or n > after)
        page = names[:limit]
        entries = [self._meta(path + "/" + n) for n in page]
        more = len(names) > limit
        cursor = base64.urlsafe_b64encode(json.dumps(
            {"path": path, "after": page[-1] if page else after, "limit": limit}).encode()).decode()
        return js(200, {"entries": entries, "cursor": cursor, "has_more": more})

    def list_folder(self, arg, req):
        if arg.get("recursive"):
            raise Failure("recursive listing is not part of the stand-in", status=400)
        return self._page(arg.get("path", ""), None, min(int(arg.get("limit", PAGE)), PAGE))

    def list_continue(self, arg, req):
        try:
            c = json.loads(base64.urlsafe_b64decode(arg["cursor"].encode()))
        except (KeyError, ValueError):
            raise Failure("reset/", {".tag": "reset"})
        return self._page(c["path"], c["after"], c["limit"])

    def get_metadata(self, arg, req):
        path = arg.get("path", "")
        if path in ("", "/"):
            raise Failure("path: The root folder is unsupported.", status=400)
        self._lookup(path)
        return js(200, self._meta(path))

    def create_folder(self, arg, req):
        path = arg.get("path", "")
        p = self._local(path)
        if path in ("", "/") or os.path.exists(p):
            kind = "folder" if os.path.isdir(p) else "file"
            raise Failure("path/conflict/%s/" % kind, {".tag": "path", "path": {".tag": "conflict", "conflict": {".tag": kind}}})
        self._parent_dirs(path)
        os.mkdir(p)
        return js(200, {"metadata": self._meta(path)})

    def delete(self, arg, req):
        path = arg.get("path", "")
        p = self._lookup(path, "path_lookup")
        meta = self._meta(path)
        # A folder goes with everything in it.
        shutil.rmtree(p) if os.path.isdir(p) else os.remove(p)
        return js(200, {"metadata": meta})

    def move(self, arg, req):
        src, dst = arg.get("from_path", ""), arg.get("to_path", "")
        ps = self._lookup(src, "from_lookup")
        pd = self._local(dst)
        if dst in ("", "/") or os.path.exists(pd):
            kind = "folder" if os.path.isdir(pd) else "file"
            raise Failure("to/conflict/%s/" % kind, {".tag": "to", "to": {".tag": "conflict", "conflict": {".tag": kind}}})
        if (dst + "/").startswith(src + "/"):
            raise Failure("cant_move_folder_into_itself/", {".tag": "cant_move_folder_into_itself"})
        self._parent_dirs(dst, "to")
        os.rename(ps, pd)
        return js(200, {"metadata": self._meta(dst)})

    # ---- content.dropboxapi.com ----

    def download(self, arg, req):
        path = arg.get("path", "")
        p = self._lookup(path)
        if os.path.isdir(p):
            raise Failure("path/not_file/", {".tag": "path", "path": {".tag": "not_file"}})
        return file_reply(p, req.headers.get("Range"), {"Dropbox-API-Result": json.dumps(self._meta(path))})

    def _commit(self, commit, data_file):
        """Puts the uploaded bytes at commit["path"] by its write mode."""
        path = commit.get("path", "")
        p = self._local(path)
        if path in ("", "/") or os.path.isdir(p):
            raise Failure("path/conflict/folder/", {".tag": "path", "reason": {".tag": "conflict"}})
        mode = commit.get("mode", "add")
        mode = mode.get(".tag") if isinstance(mode, dict) else mode
        if os.path.exists(p) and mode != "overwrite":
            raise Failure("path/conflict/file/", {".tag": "path", "reason": {".tag": "conflict"}})
        self._parent_dirs(path)
        os.replace(data_file, p)
        return js(200, self._meta(path))

    def upload(self, arg, req):
        if len(req.body) > SIMPLE_LIMIT:
            raise Failure("payload_too_large/", {".tag": "payload_too_large"})
        tmp = os.path.join(self.work, secrets.token_hex(8))
        write_atomic(tmp, req.body)
        try:
            return self._commit(arg, tmp)
        finally:
            if os.path.exists(tmp):
                os.remove(tmp)

    def session_start(self, arg, req):
        sid = secrets.token_hex(16)
        f = os.path.join(self.work, sid)
        write_atomic(f, req.body)
        self.sessions[sid] = {"file": f, "offset": len(req.body), "closed": bool(arg.get("close"))}
        return js(200, {"session_id": sid})

    def _append(self, cursor, req, close):
        s = self.sessions.get(cursor.get("session_id", ""))
        if s is None:
            raise Failure("lookup_failed/not_found/", {".tag": "lookup_failed", "lookup_failed": {".tag": "not_found"}})
        if s["closed"]:
            raise Failure("lookup_failed/closed/", {".tag": "lookup_failed", "lookup_failed": {".tag": "closed"}})
        if cursor.get("offset") != s["offset"]:
            raise Failure("lookup_failed/incorrect_offset/..", {".tag": "lookup_failed", "lookup_failed": {
                ".tag": "incorrect_offset", "correct_offset": s["offset"]}})
        with open(s["file"], "ab") as f:
            f.write(req.body)
        s["offset"] += len(req.body)
        s["closed"] = close
        return s

    def session_append(self, arg, req):
        self._append(arg.get("cursor") or {}, req, bool(arg.get("close")))
        return js(200, None)

    def session_finish(self, arg, req):
        cursor = arg.get("cursor") or {}
        s = self.sessions.get(cursor.get("session_id", ""))
        if s is not None and s["closed"] and not req.body:
            s["closed"] = False    # a closed session may still be finished, with no more data
        s = self._append(cursor, req, True)
        resp = self._commit(arg.get("commit") or {}, s["file"])
        del self.sessions[cursor["session_id"]]
        return resp
