# Stand-in for the OAuth 2.0 authorization servers of Dropbox (www.dropbox.com/oauth2/authorize,
# api.dropboxapi.com/oauth2/token), the Microsoft identity platform (login.microsoftonline.com
# .../oauth2/v2.0/authorize and /token) and Box (account.box.com/api/oauth2/authorize,
# api.box.com/oauth2/token). The authorize step approves at once (there is no one to click) and
# redirects to the loopback redirect_uri with a code; the token endpoint checks code, client,
# redirect_uri, PKCE verifier and secret, and issues tokens of its own. Refresh behaves as each
# service does: Dropbox keeps its refresh token, Microsoft hands out a new one and the old one
# stays usable, Box hands out a new one and the old one is spent.
import base64
import hashlib
import os
import secrets
import time
from urllib.parse import urlencode, urlsplit

from common import js, redirect, text

PROVIDERS = {
    "dropbox": {"client": "OBNOTRA_DROPBOX_APPKEY", "secret": None, "rotate": "keep", "ttl": 14400},
    "onedrive": {"client": "OBNOTRA_ONEDRIVE_CLIENTID", "secret": None, "rotate": "new", "ttl": 3600},
    "box": {"client": "OBNOTRA_BOX_CLIENTID", "secret": "OBNOTRA_BOX_SECRET", "rotate": "spend", "ttl": 3600},
}


class AuthServer:
    def __init__(self, ttl=None):
        self.ttl = ttl
        self.codes = {}     # code -> (provider, client_id, redirect_uri, challenge, offline, until)
        self.access = {}    # token -> (provider, until)
        self.refresh = {}   # token -> provider

    def _client(self, p):
        return os.environ.get(PROVIDERS[p]["client"], "")

    def _secret(self, p):
        env = PROVIDERS[p]["secret"]
        return os.environ.get(env, "") if env else None

    def seed(self, p):
        t = "%s-r-%s" % (p, secrets.token_urlsafe(24))
        self.refresh[t] = p
        return t

    def authorize(self, p, req):
        client, redirect_uri = req.q("client_id", ""), req.q("redirect_uri", "")
        if not client or client != self._client(p):
            return text(400, "invalid client_id")
        u = urlsplit(redirect_uri)
        if u.scheme != "http" or u.hostname not in ("localhost", "127.0.0.1", "::1"):
            return text(400, "redirect_uri must be a loopback address")
        back = {"state": req.q("state", "")}
        challenge = req.q("code_challenge")
        if req.q("response_type") != "code":
            back["error"] = "unsupported_response_type"
        elif challenge is not None and req.q("code_challenge_method") != "S256":
            back["error"] = "invalid_request"
        else:
            code = secrets.token_urlsafe(24)
            # Dropbox gives a refresh token only to token_access_type=offline; the others always.
            offline = p != "dropbox" or req.q("token_access_type") == "offline"
            self.codes[code] = (p, client, redirect_uri, challenge, offline, time.time() + 600)
            back["code"] = code
        return redirect(redirect_uri + ("&" if "?" in redirect_uri else "?") + urlencode(back))

    def _grant(self, p, offline):
        t = "%s-a-%s" % (p, secrets.token_urlsafe(24))
        ttl = self.ttl if self.ttl is not None else PROVIDERS[p]["ttl"]
        self.access[t] = (p, time.time() + ttl)
        body = {"access_token": t, "token_type": "bearer", "expires_in": ttl}
        if offline:
            body["refresh_token"] = self.seed(p)
        return body

    def token(self, p, req):
        if req.method != "POST":
            return text(405, "POST only")
        f = req.form()
        if f.get("client_id") != self._client(p) or not f.get("client_id"):
            return js(400, {"error": "invalid_client", "error_description": "unknown client_id"})
        secret = self._secret(p)
        if secret is not None and f.get("client_secret") != secret:
            return js(400, {"error": "invalid_client", "error_description": "bad client_secret"})
        grant = f.get("grant_type")
        if grant == "authorization_code":
            c = self.codes.pop(f.get("code", ""), None)
            if c is None or c[0] != p or c[1] != f["client_id"] or time.time() > c[5]:
                return js(400, {"error": "invalid_grant", "error_description": "code unknown, used or expired"})
            if c[2] != f.get("redirect_uri"):
                return js(400, {"error": "invalid_grant", "error_description": "redirect_uri mismatch"})
            if c[3] is not None:
                v = f.get("code_verifier", "")
                calc = base64.urlsafe_b64encode(hashlib.sha256(v.encode("ascii")).digest()).rstrip(b"=").decode()
                if calc != c[3]:
                    return js(400, {"error": "invalid_grant", "error_description": "code_verifier mismatch"})
            return js(200, self._grant(p, c[4]))
        if grant == "refresh_token":
            rt = f.get("refresh_token", "")
            if self.refresh.get(rt) != p:
                return js(400, {"error": "invalid_grant", "error_description": "refresh token unknown or spent"})
            rotate = PROVIDERS[p]["rotate"]
            body = self._grant(p, rotate != "keep")
            if rotate == "spend":
                del self.refresh[rt]
            return js(200, body)
        return js(400, {"error": "unsupported_grant_type"})

    def bearer(self, p, req):
        """None when the request carries a live access token of provider p; else why not."""
        h = req.headers.get("Authorization") or ""
        if not h.startswith("Bearer "):
            return "missing"
        a = self.access.get(h[7:])
        if a is None or a[0] != p:
            return "invalid"
        if time.time() > a[1]:
            return "expired"
        return None
