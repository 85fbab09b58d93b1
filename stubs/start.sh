#!/usr/bin/env bash
# Starts the stand-ins for the servers that DrivSync and the console program call (see README):
# a local CA and TLS certificate made here with openssl (nothing is committed) and trusted by the
# system and by Mono; the host names that the code fixes mapped to 127.0.0.1; moto_server for S3
# (plain for the console program, TLS for Backblaze B2); stubs/server.py for Google, Dropbox, the
# licence server and the SMS gateway; an SMTP sink. Idempotent: what already runs is left alone.
# Needs root (trust store, /etc/hosts, port 443).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${DRIVSYNC_STUBS:-/tmp/drivsync-stubs}
mkdir -p "$state"
hosts="accounts.google.com oauth2.googleapis.com www.googleapis.com www.dropbox.com api.dropboxapi.com content.dropboxapi.com"

if [ ! -f "$state/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=DrivSync stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  # Mono's TLS matches an IP host (the B2 Endpoint 127.0.0.1:9443) only against DNS names, so the
  # address is named both ways.
  san="IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost"
  for h in $hosts; do san="$san,DNS:$h"; done
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > "$state/ext.cnf"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 30 -extfile "$state/ext.cnf" -out "$state/server.crt" 2>/dev/null
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/drivsync-stubs.crt; then
  cp "$state/ca.crt" /usr/local/share/ca-certificates/drivsync-stubs.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
grep -q "drivsync-stubs" /etc/hosts || echo "127.0.0.1 $hosts # drivsync-stubs" >> /etc/hosts

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
start() { # port, log name, command...
  local port=$1 log=$2; shift 2
  listening "$port" && return 0
  nohup "$@" > "$state/$log.log" 2>&1 &
  for _ in $(seq 1 100); do listening "$port" && return 0; sleep 0.2; done
  echo "stand-in on port $port did not start; see $state/$log.log" >&2; return 1
}
start 5000 moto moto_server -H 127.0.0.1 -p 5000
start 9443 moto-b2 moto_server -H 127.0.0.1 -p 9443 -c "$state/server.crt" -k "$state/server.key"
start 2525 smtp python3 -u "$here/smtp_sink.py" 2525 "$state/mail"
start 443 server python3 -u "$here/server.py" "$state"
# Backblaze buckets are made in its own console; the stand-in gets one for the runs.
curl -s -o /dev/null --cacert "$state/ca.crt" -X PUT https://127.0.0.1:9443/drivsync || true

# The licence server is chosen by server.json beside the program.
for dir in "$here"/../src/BACKUP/bin/*/net48; do
  [ -d "$dir" ] && echo '{ "apiBaseUrl": "http://127.0.0.1:8089" }' > "$dir/server.json"
done
cat > "$state/env" <<ENV
export DRIVSYNC_STUBS=$state
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:5000
export AWS_REGION=us-east-1
ENV
echo "stand-ins up ($state)"
