# Stand-in for the HestiaCP API as ObnoTra's HestiaImporter calls it: POST /api/ with the form
# fields hash=ACCESS_KEY:SECRET_KEY, returncode=no, cmd and arg1..; v-list-users json and
# v-list-web-domains USER json. Errors come back as a line of text, as Hestia's do.
import secrets

from common import js, text


def handle(store, req):
    if req.path.rstrip("/") != "/api" or req.method != "POST":
        return None
    data, form = store.load(), req.form()
    login = next((l for l in data["logins"] if l["panel"] == "hestia"), None)
    if not login or not secrets.compare_digest(form.get("hash", ""), login["key"]):
        return text(401, "Error: authentication failed")
    sites = [s for s in data["sites"] if s["panel"] == "hestia"]
    cmd, args = form.get("cmd"), [form.get("arg%d" % i, "") for i in (1, 2)]
    if cmd == "v-list-users" and args[0] == "json":
        return js(200, {u: {"NAME": u, "WEB_DOMAINS": str(sum(s["owner"] == u for s in sites)), "SUSPENDED": "no"}
                        for u in sorted({s["owner"] for s in sites})})
    if cmd == "v-list-web-domains" and args[1] == "json":
        out = {}
        for s in (s for s in sites if s["owner"] == args[0]):
            ftp = [a for a in data["ftp"] if a["panel"] == "hestia" and a["domain"] == s["domain"]]
            out[s["domain"]] = {"DOCUMENT_ROOT": s["docroot"] + "/", "FTP_USER": ":".join(a["login"] for a in ftp),
                                "FTP_PATH": ":".join(a.get("path", "") for a in ftp),
                                "SUSPENDED": "yes" if s.get("suspended") else "no"}
        return js(200, out)
    return text(400, "Error: command %s is not allowed" % cmd)
