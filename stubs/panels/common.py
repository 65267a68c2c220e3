# Shared pieces of the hosting-panel stand-in (server.py): the data file that holds the panels'
# logins, sites and FTP accounts, requests and replies, and FTP password hashes.
import base64
import hashlib
import json
import os
import secrets
import threading
from urllib.parse import parse_qs

# One lock for the data file: the HTTP threads and the FTP server read and change it.
LOCK = threading.Lock()

# What a fresh data file holds: one login per panel (keys as the panel would issue them) and a
# few sites each. DirectAdmin: alice; cPanel: accounts bob and carol, WHM: root; Plesk: admin,
# whose REST keys are minted with its password; Hestia: an access key "ACCESS:SECRET".
SEED = {
    "logins": [
        {"panel": "directadmin", "user": "alice", "key": "da-login-key"},
        {"panel": "cpanel", "user": "bob", "key": "cpanel-token-bob"},
        {"panel": "cpanel", "user": "carol", "key": "cpanel-token-carol"},
        {"panel": "whm", "user": "root", "key": "whm-token"},
        {"panel": "plesk", "user": "admin", "password": "plesk-admin-pw", "keys": []},
        {"panel": "hestia", "user": "admin", "key": "hestia-access:hestia-secret"},
    ],
    "sites": [
        {"panel": "directadmin", "owner": "alice", "domain": "alice.example", "docroot": "/home/alice/domains/alice.example/public_html"},
        {"panel": "directadmin", "owner": "alice", "domain": "shop.alice.example", "docroot": "/home/alice/domains/shop.alice.example/public_html"},
        {"panel": "cpanel", "owner": "bob", "kind": "main", "domain": "bob.example", "docroot": "/home/bob/public_html"},
        {"panel": "cpanel", "owner": "bob", "kind": "addon", "domain": "addon.example", "docroot": "/home/bob/addon.example"},
        {"panel": "cpanel", "owner": "bob", "kind": "sub", "domain": "blog.bob.example", "docroot": "/home/bob/public_html/blog"},
        {"panel": "cpanel", "owner": "carol", "kind": "main", "domain": "carol.example", "docroot": "/home/carol/public_html"},
        {"panel": "plesk", "id": 1, "domain": "plesk.example", "hosting": "virtual", "docroot": "/var/www/vhosts/plesk.example/httpdocs"},
        {"panel": "plesk", "id": 2, "domain": "forward.example", "hosting": "none"},
        {"panel": "plesk", "id": 3, "domain": "sub.plesk.example", "hosting": "virtual", "base": "plesk.example", "docroot": "/var/www/vhosts/plesk.example/sub.plesk.example"},
        {"panel": "hestia", "owner": "admin", "domain": "hestia.example", "docroot": "/home/admin/web/hestia.example/public_html"},
        {"panel": "hestia", "owner": "admin", "domain": "old.example", "docroot": "/home/admin/web/old.example/public_html", "suspended": True},
    ],
    # FTP accounts: login, panel, owner, domain, home (a server path), salt and hash; Hestia's
    # also a path relative to the domain folder.
    "ftp": [],
}
SEED_FTP = [("hestia", "admin", "hestia.example", "admin_deploy", "/home/admin/web/hestia.example", "public_html", "deploy-pw")]


class Store:
    """The data file ROOT/panels.json and the sites' files under ROOT/files/<server path>."""

    def __init__(self, root):
        self.root, self.path = root, os.path.join(root, "panels.json")
        if not os.path.exists(self.path):
            data = json.loads(json.dumps(SEED))
            for panel, owner, domain, login, home, rel, pw in SEED_FTP:
                acct = {"panel": panel, "owner": owner, "domain": domain, "login": login, "home": home, "path": rel}
                set_password(acct, pw)
                data["ftp"].append(acct)
            self.save(data)
            for s in data["sites"]:
                if "docroot" in s:
                    d = self.local(s["docroot"])
                    os.makedirs(d, exist_ok=True)
                    with open(os.path.join(d, "index.html"), "w") as f:
                        f.write("<h1>%s</h1>\n" % s["domain"])

    def load(self):
        with open(self.path) as f:
            return json.load(f)

    def save(self, data):
        tmp = self.path + ".part-" + secrets.token_hex(4)
        with open(tmp, "w") as f:
            json.dump(data, f, indent=1)
        os.replace(tmp, self.path)

    def local(self, server_path):
        """The folder standing for a server path; None for one that could leave ROOT/files."""
        parts = [p for p in server_path.split("/") if p]
        if any(p in (".", "..") or "\\" in p or "\0" in p for p in parts):
            return None
        return os.path.join(self.root, "files", *parts)


def set_password(acct, password):
    acct["salt"] = secrets.token_hex(8)
    acct["hash"] = hashlib.sha256((acct["salt"] + password).encode()).hexdigest()


def password_ok(acct, password):
    return secrets.compare_digest(acct["hash"], hashlib.sha256((acct["salt"] + password).encode()).hexdigest())


def login_for(data, panel, user, key):
    for l in data["logins"]:
        if l["panel"] == panel and l["user"] == user and key and secrets.compare_digest(l.get("key", ""), key):
            return l
    return None


def basic(headers):
    """(user, secret) of an "Authorization: Basic" header, or (None, None)."""
    scheme, _, value = (headers.get("Authorization") or "").partition(" ")
    if scheme.lower() != "basic":
        return None, None
    try:
        user, _, secret = base64.b64decode(value.strip()).decode("utf-8").partition(":")
        return user, secret
    except Exception:
        return None, None


class Request:
    def __init__(self, method, path, query, headers, body):
        self.method, self.path, self.headers, self.body = method, path, headers, body
        self.query = {k: v[0] for k, v in parse_qs(query, keep_blank_values=True).items()}

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body.decode("utf-8"), keep_blank_values=True).items()}

    def json(self):
        return json.loads(self.body.decode("utf-8")) if self.body.strip() else {}


class Response:
    def __init__(self, status, body, ctype):
        self.status, self.body, self.ctype = status, body, ctype


def js(status, obj):
    return Response(status, json.dumps(obj).encode("utf-8"), "application/json")


def text(status, msg):
    return Response(status, msg.encode("utf-8"), "text/plain; charset=utf-8")
