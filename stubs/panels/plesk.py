# Stand-in for the Plesk REST API v2 as ObnoTra's PleskApi calls it: POST /api/v2/auth/keys
# (Basic admin password → a new key), then "X-API-Key": GET /api/v2/server, GET /api/v2/domains,
# GET /api/v2/domains/{id}, and POST /api/v2/cli/ftpsubaccount/call with --create, --update or
# --remove (the password in env PSA_PASSWORD), answering {code, stdout, stderr}.
import secrets

from common import basic, js, set_password

VHOSTS = "/var/www/vhosts/"


def admin(data):
    return next(l for l in data["logins"] if l["panel"] == "plesk")


def domain_json(s):
    d = {"id": s["id"], "name": s["domain"], "hosting_type": s["hosting"]}
    if s.get("docroot"):
        d["www_root"] = s["docroot"]
    if s.get("base"):
        d["base_domain"] = {"name": s["base"]}
    return d


def ftpsubaccount(store, data, params, env):
    def opt(name):
        return params[params.index(name) + 1] if name in params and params.index(name) + 1 < len(params) else None

    op = next((p for p in params if p in ("--create", "--update", "--remove")), None)
    name, domain = (opt(op) if op else None), opt("-domain")
    site = next((s for s in data["sites"] if s["panel"] == "plesk" and s["domain"] == domain and s["hosting"] == "virtual"), None)
    if not op or not name:
        return {"code": 1, "stdout": "", "stderr": "Usage: ftpsubaccount --create|--update|--remove <name>"}
    if not site:
        return {"code": 1, "stderr": "Domain %s does not exist" % domain, "stdout": ""}
    found = next((a for a in data["ftp"] if a["panel"] == "plesk" and a["login"] == name), None)
    password = env.get("PSA_PASSWORD") or opt("-passwd") or ""
    if op != "--create" and not found:
        return {"code": 1, "stdout": "", "stderr": "FTP account %s does not exist" % name}
    if op == "--remove":
        data["ftp"].remove(found)
    else:
        if op == "--create" and found:
            return {"code": 1, "stdout": "", "stderr": "FTP account %s already exists" % name}
        if not password:
            return {"code": 1, "stdout": "", "stderr": "A password is required"}
        acct = found or {"panel": "plesk", "owner": site.get("base") or domain, "domain": domain, "login": name}
        # -home is relative to the subscription's folder /var/www/vhosts/<owner>.
        if opt("-home") is not None:
            acct["home"] = VHOSTS + acct["owner"] + "/" + opt("-home").strip("/")
        set_password(acct, password)
        if not found:
            data["ftp"].append(acct)
    store.save(data)
    return {"code": 0, "stdout": "SUCCESS: %s of FTP account %s complete." % (op[2:], name), "stderr": ""}


def handle(store, req):
    if not req.path.startswith("/api/v2/"):
        return None
    data, call = store.load(), req.path[len("/api/v2/"):].strip("/")
    adm = admin(data)
    if call == "auth/keys" and req.method == "POST":
        user, pw = basic(req.headers)
        if user != adm["user"] or not pw or not secrets.compare_digest(pw, adm["password"]):
            return js(401, {"code": 1, "message": "Authentication failed"})
        key = secrets.token_hex(16)
        adm["keys"].append(key)
        store.save(data)
        return js(201, {"key": key})
    key = req.headers.get("X-API-Key") or ""
    if not any(secrets.compare_digest(key, k) for k in adm["keys"]):
        return js(401, {"code": 1, "message": "Authentication failed"})
    sites = [s for s in data["sites"] if s["panel"] == "plesk"]
    if call == "server" and req.method == "GET":
        return js(200, {"hostname": "plesk.local", "platform": "Unix", "panel_version": "18.0.61"})
    if call == "domains" and req.method == "GET":
        return js(200, [domain_json(s) for s in sites])
    if call.startswith("domains/") and req.method == "GET":
        s = next((s for s in sites if str(s["id"]) == call[len("domains/"):]), None)
        return js(200, domain_json(s)) if s else js(404, {"code": 0, "message": "Domain not found"})
    if call == "cli/ftpsubaccount/call" and req.method == "POST":
        body = req.json()
        return js(200, ftpsubaccount(store, data, body.get("params") or [], body.get("env") or {}))
    return None
