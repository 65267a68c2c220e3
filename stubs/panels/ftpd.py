# Stand-in for the panels' FTP server: pyftpdlib (Debian's python3-pyftpdlib) with explicit TLS,
# logging in the FTP accounts of the data file as they stand at each login, each locked into
# its account's folder. A revoked account or an old password is refused at once.
import os

from pyftpdlib.authorizers import AuthenticationFailed, DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

from common import LOCK, password_ok


class PanelAuthorizer(DummyAuthorizer):
    def __init__(self, store):
        super().__init__()
        self.store = store

    def validate_authentication(self, username, password, handler):
        with LOCK:
            acct = next((a for a in self.store.load()["ftp"] if a["login"] == username), None)
        home = self.store.local(acct["home"]) if acct else None
        if not acct or not home or not password_ok(acct, password):
            raise AuthenticationFailed("Login incorrect.")
        os.makedirs(home, exist_ok=True)
        self.user_table[username] = {"pwd": "", "home": home, "perm": "elradfmwMT", "operms": {},
                                     "msg_login": "Login successful.", "msg_quit": "Goodbye."}


def server(store, port, cert=None, key=None):
    """A listening server (port bound) for serve_forever; explicit TLS when cert and key are given."""
    base = FTPHandler
    if cert:
        base = TLS_FTPHandler
        base.certfile, base.keyfile = cert, key

    class Handler(base):
        # Like vsftpd and ProFTPD, NLST takes "-a"; pyftpdlib would read it as a path.
        def pre_process_command(self, line, cmd, arg):
            if cmd == "NLST" and (arg == "-a" or arg.startswith("-a ")):
                arg = arg[3:]
            return super().pre_process_command(line, cmd, arg)

    Handler.authorizer = PanelAuthorizer(store)
    Handler.permit_foreign_addresses = False
    return FTPServer(("127.0.0.1", port), Handler)
