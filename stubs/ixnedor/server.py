#!/usr/bin/env python3
"""IXNEDOR API stand-in (stubs/ixnedor): the HTTP service BelreVex's IxnedorApiClient calls
(src/ConexionIxnedor/IxnedorApiClient.cs), on 127.0.0.1.

  POST /api/login                                  {"user","password"} -> {"token"} (JWT, 6 h)
  POST /api/workorders/backflush                   {"docNum","quantity"}, X-Api-Key or Bearer
       -> backflush of the native work order in the SAP stand-in (stubs/sap; backflush.sql):
          components issued, pieces received, movements in "@SELREREL_MOVLOG"; answers the
          operation serial, the receipt batch and the "timing" breakdown; refusals are 4xx with
          {"message"}
  POST /api/production-report/labels/register-ols  label fields, X-Api-Key -> {"ok","id"}

Users, API keys, issued tokens, backflushes and registered labels are kept in a JSON file (the
state file, seeded from data.json by start.sh). Usage: server.py PORT STATE_FILE
Environment: SAP_PG_PORT (SAP stand-in PostgreSQL port, default 54330).
"""
import base64
import hashlib
import hmac
import json
import os
import subprocess
import sys
import threading
import time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.Lock()
STATE_FILE = None
TOKEN_HOURS = 6


def load():
    with open(STATE_FILE, encoding="utf-8") as f:
        return json.load(f)


def save(data):
    tmp = STATE_FILE + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=2)
    os.replace(tmp, STATE_FILE)


def now_iso():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def b64(raw):
    return base64.urlsafe_b64encode(raw).rstrip(b"=").decode()


def make_token(data, user):
    header = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    exp = int(time.time()) + TOKEN_HOURS * 3600
    payload = b64(json.dumps({"sub": user, "exp": exp}).encode())
    sig = hmac.new(data["secret"].encode(), (header + "." + payload).encode(), hashlib.sha256).digest()
    return header + "." + payload + "." + b64(sig)


def token_user(data, token):
    try:
        header, payload, sig = token.split(".")
        good = b64(hmac.new(data["secret"].encode(), (header + "." + payload).encode(), hashlib.sha256).digest())
        if not hmac.compare_digest(good, sig):
            return None
        claims = json.loads(base64.urlsafe_b64decode(payload + "=" * (-len(payload) % 4)))
        return claims["sub"] if claims.get("exp", 0) > time.time() else None
    except (ValueError, KeyError):
        return None


def run_backflush(doc_num, quantity):
    """Runs backflush.sql in the SAP stand-in; returns (result dict, None) or (None, reason)."""
    cmd = ["psql", "-h", "127.0.0.1", "-p", os.environ.get("SAP_PG_PORT", "54330"), "-U", "postgres",
           "-d", "SBO_BELREVEX", "-X", "-q", "-tA", "-v", "ON_ERROR_STOP=1",
           "-v", "docnum=%d" % doc_num, "-v", "qty=%d" % quantity, "-f", os.path.join(HERE, "backflush.sql")]
    proc = subprocess.run(cmd, capture_output=True, text=True, timeout=60)
    if proc.returncode != 0:
        err = proc.stderr.strip()
        for line in err.splitlines():
            if "ERROR:" in line:
                return None, line.split("ERROR:", 1)[1].strip()
        return None, err or "SAP no respondio al backflush."
    lines = [l for l in proc.stdout.splitlines() if l.strip()]
    return json.loads(lines[-1]), None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("[ixnedor] " + (fmt % args) + "\n")

    def reply(self, status, body):
        raw = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            value = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
            return value if isinstance(value, dict) else None
        except (ValueError, UnicodeDecodeError):
            return None

    def caller(self, data, allow_jwt):
        key = (self.headers.get("X-Api-Key") or "").strip()
        if key:
            return data["apiKeys"].get(key)
        auth = self.headers.get("Authorization") or ""
        if allow_jwt and auth.startswith("Bearer "):
            return token_user(data, auth[7:].strip())
        return None

    def do_POST(self):
        body = self.body()
        if body is None:
            return self.reply(400, {"message": "El cuerpo no es JSON valido."})
        if self.path == "/api/login":
            return self.login(body)
        if self.path == "/api/workorders/backflush":
            return self.backflush(body)
        if self.path == "/api/production-report/labels/register-ols":
            return self.register_ols(body)
        return self.reply(404, {"message": "Ruta no encontrada: " + self.path})

    def login(self, body):
        user, password = str(body.get("user") or ""), str(body.get("password") or "")
        with LOCK:
            data = load()
            if data["users"].get(user) != password:
                return self.reply(401, {"message": "Usuario o contrasena incorrectos."})
            token = make_token(data, user)
        return self.reply(200, {"token": token, "user": user, "expiresInHours": TOKEN_HOURS})

    def backflush(self, body):
        with LOCK:
            data = load()
            who = self.caller(data, allow_jwt=True)
        if not who:
            return self.reply(401, {"message": "No autorizado."})
        doc_num, quantity = body.get("docNum"), body.get("quantity")
        if not isinstance(doc_num, int) or not isinstance(quantity, int) or doc_num <= 0 or quantity <= 0:
            return self.reply(400, {"message": "docNum y quantity deben ser enteros positivos."})
        with LOCK:
            result, reason = run_backflush(doc_num, quantity)
            data = load()
            data["backflushes"].append({"docNum": doc_num, "quantity": quantity, "by": who, "at": now_iso(),
                                        "ok": result is not None, "operationSerial": (result or {}).get("operationSerial"),
                                        "batchNumber": (result or {}).get("batchNumber"), "error": reason})
            save(data)
        if result is None:
            return self.reply(422, {"message": reason})
        return self.reply(200, result)

    def register_ols(self, body):
        with LOCK:
            data = load()
            who = self.caller(data, allow_jwt=False)
            if not who:
                return self.reply(401, {"message": "No autorizado."})
            if not isinstance(body.get("docNum"), int) or not str(body.get("lotNumber") or "").strip():
                return self.reply(400, {"message": "docNum y lotNumber son obligatorios."})
            fields = ["docNum", "itemCode", "itemName", "loteWO", "lotNumber", "boxNumber", "snp", "quantity",
                      "qr", "reprintSerial", "printed", "printError", "operatorName"]
            label = {f: body.get(f) for f in fields}
            label["id"] = len(data["labels"]) + 1
            label["registeredBy"] = who
            label["registeredAt"] = now_iso()
            data["labels"].append(label)
            save(data)
        return self.reply(200, {"ok": True, "id": label["id"]})


def main():
    global STATE_FILE
    port, STATE_FILE = int(sys.argv[1]), sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
