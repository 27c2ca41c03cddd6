#!/usr/bin/env python3
"""Stand-in SMTP server for the GP12 preventive mail (MenuOperadorPintura.SendPreventiveEmail).
Speaks plain SMTP with STARTTLS (self-signed certificate made by start.sh) and AUTH PLAIN/LOGIN
(any credentials accepted), and writes each accepted message to <outdir>/<timestamp>-<n>.eml.
Usage: smtp_server.py --port 2525 --cert cert.pem --key key.pem --out DIR"""
import argparse, base64, datetime, itertools, os, socketserver, ssl, warnings

warnings.filterwarnings("ignore", category=DeprecationWarning)

counter = itertools.count(1)


class Handler(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def readline(self):
        data = self.rfile.readline(65536)
        if not data:
            raise ConnectionError
        return data.decode("utf-8", "replace").rstrip("\r\n")

    def starttls(self):
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        # Mono's SmtpClient asks for SslProtocols.Default (TLS 1.0), so the stand-in allows it.
        ctx.minimum_version = ssl.TLSVersion.TLSv1
        ctx.set_ciphers("DEFAULT:@SECLEVEL=0")
        ctx.load_cert_chain(self.server.cert, self.server.key)
        self.connection = ctx.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tls = True

    def handle(self):
        self.tls = False
        sender, rcpts = None, []
        self.send("220 127.0.0.1 ESMTP stand-in")
        try:
            while True:
                line = self.readline()
                verb = line.split(" ", 1)[0].upper()
                arg = line[len(verb):].strip()
                if verb in ("EHLO", "HELO"):
                    caps = ["127.0.0.1"] + ([] if self.tls else ["STARTTLS"]) + ["AUTH PLAIN LOGIN", "8BITMIME"]
                    for c in caps[:-1]:
                        self.send("250-" + c)
                    self.send("250 " + caps[-1])
                elif verb == "STARTTLS" and not self.tls:
                    self.send("220 Ready to start TLS")
                    self.starttls()
                    sender, rcpts = None, []
                elif verb == "AUTH":
                    mech = arg.split(" ")[0].upper()
                    if mech == "LOGIN":
                        self.send("334 " + base64.b64encode(b"Username:").decode())
                        self.readline()
                        self.send("334 " + base64.b64encode(b"Password:").decode())
                        self.readline()
                    elif mech == "PLAIN" and " " not in arg:
                        self.send("334 ")
                        self.readline()
                    self.send("235 Authentication successful")
                elif verb == "MAIL":
                    sender, rcpts = arg.split(":", 1)[1].strip(), []
                    self.send("250 OK")
                elif verb == "RCPT":
                    rcpts.append(arg.split(":", 1)[1].strip())
                    self.send("250 OK")
                elif verb == "DATA":
                    if not sender or not rcpts:
                        self.send("503 Need MAIL and RCPT first")
                        continue
                    self.send("354 End data with <CR><LF>.<CR><LF>")
                    lines = []
                    while True:
                        l = self.rfile.readline(1 << 20)
                        if not l or l in (b".\r\n", b".\n"):
                            break
                        lines.append(l[1:] if l.startswith(b"..") else l)
                    name = "%s-%d.eml" % (datetime.datetime.now().strftime("%Y%m%d-%H%M%S-%f"), next(counter))
                    path = os.path.join(self.server.out, name)
                    with open(path, "wb") as f:
                        f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\nX-TLS: %s\r\n" % (sender, ", ".join(rcpts), "yes" if self.tls else "no")).encode())
                        f.writelines(lines)
                    self.send("250 OK queued as " + name)
                    sender, rcpts = None, []
                elif verb == "RSET":
                    sender, rcpts = None, []
                    self.send("250 OK")
                elif verb == "NOOP":
                    self.send("250 OK")
                elif verb == "QUIT":
                    self.send("221 Bye")
                    return
                else:
                    self.send("502 Command not implemented")
        except (ConnectionError, ssl.SSLError, OSError):
            return


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=2525)
    p.add_argument("--cert", required=True)
    p.add_argument("--key", required=True)
    p.add_argument("--out", required=True)
    a = p.parse_args()
    os.makedirs(a.out, exist_ok=True)
    srv = Server((a.host, a.port), Handler)
    srv.cert, srv.key, srv.out = a.cert, a.key, a.out
    srv.serve_forever()


if __name__ == "__main__":
    main()
