#!/usr/bin/env bash
# Stand-in SMTP server on 127.0.0.1:${SMTP_PORT:-2525} (App.config SmtpHost/SmtpPort) for the GP12
# preventive mail: STARTTLS with a self-signed certificate for 127.0.0.1, any AUTH accepted, each
# mail written to ${SMTP_MAIL_DIR:-$HOME/MAIL}/*.eml. The certificate is added to Mono's trust
# store of this user with cert-sync, so the program's SmtpClient (EnableSsl, default validation)
# accepts it. Mono matches the host "127.0.0.1" against DNS names only, hence DNS:127.0.0.1; the
# subject names the moment it was made, so a new certificate never shares a store file name with an
# old one. Needs python3, openssl and cert-sync (ca-certificates-mono). Safe to run more than once;
# returns at once.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${SMTP_PORT:-2525}
out=${SMTP_MAIL_DIR:-$HOME/MAIL}
state=${SMTP_STATE_DIR:-$HOME/.belrevex-smtp}
mkdir -p "$out" "$state"

if [ ! -s "$state/cert.pem" ] || [ ! -s "$state/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=BelreVex SMTP stand-in/CN=127.0.0.1/OU=$(date +%Y%m%d%H%M%S)" \
    -addext "subjectAltName=DNS:127.0.0.1,IP:127.0.0.1,DNS:localhost" \
    -keyout "$state/key.pem" -out "$state/cert.pem" >/dev/null 2>&1
fi
cert-sync --quiet --user "$state/cert.pem" >/dev/null

if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  nohup python3 "$here/smtp_server.py" --port "$port" --cert "$state/cert.pem" --key "$state/key.pem" \
    --out "$out" >"$state/smtp.log" 2>&1 &
  echo $! >"$state/smtp.pid"
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
fi
