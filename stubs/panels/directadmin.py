# Stand-in for the DirectAdmin API as ObnoTra's DirectAdminApi calls it: Login Key in
# "Authorization: Basic user:key", json=yes answers; CMD_API_SHOW_USER_CONFIG,
# CMD_API_SHOW_DOMAINS and CMD_API_FTP (list, create, modify, delete).
from common import basic, js, login_for, set_password


def handle(store, req):
    cmd = req.path.strip("/")
    if cmd not in ("CMD_API_SHOW_USER_CONFIG", "CMD_API_SHOW_DOMAINS", "CMD_API_FTP"):
        return None
    data = store.load()
    user, key = basic(req.headers)
    if not login_for(data, "directadmin", user, key):
        return js(401, {"error": "1", "text": "Invalid login. Please verify your Username and Password"})
    domains = [s["domain"] for s in data["sites"] if s["panel"] == "directadmin" and s["owner"] == user]
    if cmd == "CMD_API_SHOW_USER_CONFIG":
        return js(200, {"username": user, "domain": domains[0] if domains else ""})
    if cmd == "CMD_API_SHOW_DOMAINS":
        return js(200, domains)
    args = req.form() if req.method == "POST" else req.query
    domain = args.get("domain", "")
    if domain not in domains:
        return js(200, {"error": "1", "text": "Cannot manage FTP", "details": "You do not own that domain"})
    mine = [a for a in data["ftp"] if a["panel"] == "directadmin" and a["domain"] == domain]
    if req.method != "POST":
        return js(200, {"list": [a["login"].split("@")[0] for a in mine]})
    action, name = args.get("action"), args.get("user") or args.get("select0", "")
    found = next((a for a in mine if a["login"] == name + "@" + domain), None)
    if action == "delete":
        if not found:
            return js(200, {"error": "1", "text": "Error deleting FTP account", "details": "User %s does not exist" % name})
        data["ftp"].remove(found)
    elif action in ("create", "modify"):
        if not name or args.get("passwd") != args.get("passwd2") or not args.get("passwd"):
            return js(200, {"error": "1", "text": "Cannot create account", "details": "Passwords do not match or are empty"})
        if (action == "create") == (found is not None):
            return js(200, {"error": "1", "text": "Cannot %s account" % action,
                            "details": "User %s %s" % (name, "already exists" if found else "does not exist")})
        acct = found or {"panel": "directadmin", "owner": user, "domain": domain, "login": name + "@" + domain}
        # type=custom fixes the account's root at custom_val; otherwise the domain's folder.
        acct["home"] = args.get("custom_val") if args.get("type") == "custom" else "/home/%s/domains/%s" % (user, domain)
        set_password(acct, args["passwd"])
        if not found:
            data["ftp"].append(acct)
    else:
        return js(200, {"error": "1", "text": "Unknown action"})
    store.save(data)
    return js(200, {"error": "0", "text": "Saved"})
