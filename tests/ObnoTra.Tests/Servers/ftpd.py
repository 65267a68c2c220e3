# Local FTP/FTPS server for the tests (pyftpdlib): ftpd.py PORT ROOT USER PASS [explicit|implicit CERT KEY]
# Prints READY when listening. "anonymous" may read and write too.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
mode = sys.argv[5] if len(sys.argv) > 5 else "plain"
auth = DummyAuthorizer()
auth.add_user(user, password, root, perm="elradfmwMT")
auth.add_anonymous(root, perm="elradfmwMT")

if mode == "plain":
    handler = FTPHandler
else:
    class Implicit(TLS_FTPHandler):
        # Implicit FTPS: TLS starts before the banner.
        def handle(self):
            self.secure_connection(self.get_ssl_context())

        def handle_ssl_established(self):
            if not getattr(self, "_banner_sent", False):
                self._banner_sent = True
                TLS_FTPHandler.handle(self)

    handler = Implicit if mode == "implicit" else TLS_FTPHandler
    handler.certfile, handler.keyfile = sys.argv[6], sys.argv[7]


class Handler(handler):
    # Like vsftpd, ProFTPD and Pure-FTPd, NLST takes "-a" (hidden names too); pyftpdlib would
    # read "-a /dir" as a path. Its listing holds dot names anyway.
    def pre_process_command(self, line, cmd, arg):
        if cmd == "NLST" and (arg == "-a" or arg.startswith("-a ")):
            arg = arg[3:]
        return super().pre_process_command(line, cmd, arg)


handler = Handler
handler.authorizer = auth
handler.passive_ports = None
handler.permit_foreign_addresses = False
server = FTPServer(("127.0.0.1", port), handler)
print("READY", flush=True)
server.serve_forever()
