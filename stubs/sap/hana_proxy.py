#!/usr/bin/env python3
"""SAP HANA dialect layer of the SAP stand-in (stubs/sap): a PostgreSQL wire-protocol proxy.

BelreVex reaches "SAP HANA" over ODBC; here the ODBC driver is odbc-postgresql and it connects to
this proxy, which passes every message on to the PostgreSQL server holding the SAP tables
(stubs/sap/schema.sql). Only the SQL text of Query ('Q') and Parse ('P') messages is touched, to
turn the HANA syntax PostgreSQL cannot parse into its PostgreSQL form:
  * SELECT TOP n ...            -> SELECT ... LIMIT n (at the end of that SELECT)
  * INSERT INTO table alias (   -> INSERT INTO table AS alias (
Everything else (quoted names, ? parameters, TO_VARCHAR, ADD_DAYS, DUMMY ...) is answered by the
schema itself. Usage: hana_proxy.py LISTEN_PORT PG_PORT
"""
import re
import socket
import struct
import sys
import threading

TOKEN = re.compile(r"""
    (?P<ws>\s+)
  | (?P<comment>--[^\n]*|/\*.*?\*/)
  | (?P<string>'(?:[^']|'')*')
  | (?P<qident>"(?:[^"]|"")*")
  | (?P<word>[A-Za-z_][A-Za-z0-9_$#]*)
  | (?P<number>\d+(?:\.\d*)?)
  | (?P<param>\$\d+|\?)
  | (?P<other>.)
""", re.S | re.X)

INSERT_NOT_ALIAS = {"VALUES", "SELECT", "DEFAULT", "AS", "WITH", "OVERRIDING", "PARTITION"}


def tokenize(sql):
    return [(m.lastgroup, m.group()) for m in TOKEN.finditer(sql)]


def _next(tokens, i):
    """Index of the next token after i that is not whitespace or a comment."""
    i += 1
    while i < len(tokens) and tokens[i][0] in ("ws", "comment"):
        i += 1
    return i


def rewrite(sql):
    tokens = tokenize(sql)
    if "".join(t for _, t in tokens) != sql:
        return sql
    # SELECT TOP n -> SELECT ... LIMIT n
    i = 0
    while i < len(tokens):
        kind, text = tokens[i]
        if kind == "word" and text.upper() == "SELECT":
            j = _next(tokens, i)
            k = _next(tokens, j)
            if (j < len(tokens) and tokens[j][0] == "word" and tokens[j][1].upper() == "TOP"
                    and k < len(tokens) and tokens[k][0] in ("number", "param")):
                count = tokens[k][1]
                tokens[j] = ("ws", "")
                tokens[k] = ("ws", "")
                depth = 0
                end = len(tokens)
                for p in range(k + 1, len(tokens)):
                    t = tokens[p][1]
                    if tokens[p][0] != "other":
                        continue
                    if t == "(":
                        depth += 1
                    elif t == ")":
                        if depth == 0:
                            end = p
                            break
                        depth -= 1
                    elif t == ";" and depth == 0:
                        end = p
                        break
                tokens.insert(end, ("ws", "\nLIMIT " + count + "\n"))
        i += 1
    # INSERT INTO table alias ( -> INSERT INTO table AS alias (
    i = 0
    while i < len(tokens):
        if tokens[i][0] == "word" and tokens[i][1].upper() == "INSERT":
            a = _next(tokens, i)
            b = _next(tokens, a)
            c = _next(tokens, b)
            d = _next(tokens, c)
            if (d < len(tokens) and tokens[a][1].upper() == "INTO" and tokens[b][0] in ("word", "qident")
                    and tokens[c][0] == "word" and tokens[c][1].upper() not in INSERT_NOT_ALIAS
                    and tokens[d][1] == "("):
                tokens.insert(c, ("ws", "AS "))
        i += 1
    return "".join(t for _, t in tokens)


def recv_exact(sock, n):
    buf = b""
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            raise ConnectionError("closed")
        buf += chunk
    return buf


def rewrite_message(kind, payload):
    if kind == b"Q":
        sql = payload[:-1].decode("utf-8")
        return rewrite(sql).encode("utf-8") + b"\0"
    if kind == b"P":
        name_end = payload.index(b"\0")
        sql_end = payload.index(b"\0", name_end + 1)
        sql = payload[name_end + 1:sql_end].decode("utf-8")
        return payload[:name_end + 1] + rewrite(sql).encode("utf-8") + payload[sql_end:]
    return payload


def client_to_server(client, server):
    try:
        # Startup phase: untyped messages; SSL/GSS encryption requests are declined.
        while True:
            length = struct.unpack("!I", recv_exact(client, 4))[0]
            body = recv_exact(client, length - 4)
            code = struct.unpack("!I", body[:4])[0]
            if code in (80877103, 80877104):
                client.sendall(b"N")
                continue
            server.sendall(struct.pack("!I", length) + body)
            break
        while True:
            head = recv_exact(client, 5)
            kind = head[:1]
            length = struct.unpack("!I", head[1:])[0]
            payload = recv_exact(client, length - 4)
            if kind in (b"Q", b"P"):
                payload = rewrite_message(kind, payload)
            server.sendall(kind + struct.pack("!I", len(payload) + 4) + payload)
    except (ConnectionError, OSError):
        pass
    finally:
        for s in (client, server):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def server_to_client(server, client):
    try:
        while True:
            data = server.recv(65536)
            if not data:
                break
            client.sendall(data)
    except OSError:
        pass
    finally:
        for s in (client, server):
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass


def handle(client, pg_port):
    try:
        server = socket.create_connection(("127.0.0.1", pg_port))
    except OSError:
        client.close()
        return
    t = threading.Thread(target=server_to_client, args=(server, client), daemon=True)
    t.start()
    client_to_server(client, server)
    t.join()
    client.close()
    server.close()


def main():
    listen_port, pg_port = int(sys.argv[1]), int(sys.argv[2])
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(("127.0.0.1", listen_port))
    srv.listen(64)
    while True:
        client, _ = srv.accept()
        threading.Thread(target=handle, args=(client, pg_port), daemon=True).start()


if __name__ == "__main__":
    main()
