# Stand-in for cPanel's UAPI and WHM's JSON API as ObnoTra's CPanelApi calls them:
# "Authorization: cpanel user:token" for /execute/Module/func, "whm user:token" for /json-api/
# (version, listaccts, and cpanel with cpanel_jsonapi_apiversion=3 for UAPI as an account).
# UAPI: Variables::get_user_information, DomainInfo::domains_data, Ftp::list_ftp, add_ftp,
# passwd and delete_ftp.
from common import js, login_for, set_password


def auth(data, headers, scheme):
    kind, _, value = (headers.get("Authorization") or "").partition(" ")
    user, _, token = value.strip().partition(":")
    return user if kind.lower() == scheme and login_for(data, scheme, user, token) else None


def accounts(data):
    return sorted({s["owner"] for s in data["sites"] if s["panel"] == "cpanel"})


def main_domain(data, acct):
    return next(s for s in data["sites"] if s["panel"] == "cpanel" and s["owner"] == acct and s["kind"] == "main")


def uapi(store, data, acct, module, func, args):
    """UAPI as account acct: {status, data, errors}."""
    def ok(d=None):
        return {"status": 1, "data": d, "errors": None, "messages": None}

    def err(msg):
        return {"status": 0, "data": None, "errors": [msg], "messages": None}

    sites = [s for s in data["sites"] if s["panel"] == "cpanel" and s["owner"] == acct]
    main = main_domain(data, acct)
    if (module, func) == ("Variables", "get_user_information"):
        return ok({"user": acct, "domain": main["domain"]})
    if (module, func) == ("DomainInfo", "domains_data"):
        def one(s):
            return {"domain": s["domain"], "documentroot": s["docroot"], "user": acct}
        return ok({"main_domain": one(main), "addon_domains": [one(s) for s in sites if s["kind"] == "addon"],
                   "sub_domains": [one(s) for s in sites if s["kind"] == "sub"], "parked_domains": []})
    if module != "Ftp":
        return err("Unknown module %s" % module)
    mine = [a for a in data["ftp"] if a["panel"] == "cpanel" and a["owner"] == acct]
    login = args.get("user", "") + "@" + main["domain"]
    found = next((a for a in mine if a["login"] == login), None)
    if func == "list_ftp":
        return ok([{"user": acct, "type": "main", "homedir": "/home/" + acct}]
                  + [{"user": a["login"], "type": "sub", "homedir": a["home"]} for a in mine])
    if func == "add_ftp":
        if found:
            return err("The FTP account “%s” already exists." % login)
        if not args.get("user") or not args.get("pass"):
            return err("The parameters “user” and “pass” are required.")
        home = args.get("homedir") or args["user"]
        acct_ = {"panel": "cpanel", "owner": acct, "domain": main["domain"], "login": login,
                 "home": home if home.startswith("/") else "/home/%s/%s" % (acct, home)}
        set_password(acct_, args["pass"])
        data["ftp"].append(acct_)
    elif func == "passwd":
        if not found:
            return err("The FTP account “%s” does not exist." % login)
        set_password(found, args.get("pass", ""))
    elif func == "delete_ftp":
        if not found:
            return err("The FTP account “%s” does not exist." % login)
        data["ftp"].remove(found)
    else:
        return err("Unknown function Ftp::%s" % func)
    store.save(data)
    return ok()


def handle(store, req):
    data = store.load()
    if req.path.startswith("/execute/"):
        parts = req.path.split("/")
        if len(parts) != 4:
            return None
        acct = auth(data, req.headers, "cpanel")
        if acct is None:
            return js(401, {"status": 0, "errors": ["Access denied"]})
        return js(200, uapi(store, data, acct, parts[2], parts[3], req.query))
    if not req.path.startswith("/json-api/"):
        return None
    if auth(data, req.headers, "whm") is None:
        return js(403, {"cpanelresult": {"error": "Access denied"}})
    q, call = req.query, req.path[len("/json-api/"):]
    if call == "version":
        return js(200, {"data": {"version": "11.126.0.5"}, "metadata": {"result": 1, "reason": "OK"}})
    if call == "listaccts":
        return js(200, {"data": {"acct": [{"user": a, "domain": main_domain(data, a)["domain"]} for a in accounts(data)]},
                        "metadata": {"result": 1, "reason": "OK"}})
    if call == "cpanel" and q.get("cpanel_jsonapi_apiversion") == "3":
        acct = q.get("cpanel_jsonapi_user", "")
        if acct not in accounts(data):
            return js(200, {"cpanelresult": {"error": "User parameter is invalid or was not supplied"}})
        args = {k: v for k, v in q.items() if not k.startswith("cpanel_jsonapi_") and k != "api.version"}
        return js(200, {"result": uapi(store, data, acct, q.get("cpanel_jsonapi_module", ""), q.get("cpanel_jsonapi_func", ""), args)})
    return None
