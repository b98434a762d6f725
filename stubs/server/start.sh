#!/usr/bin/env bash
# Stand-in for the update servers (the real ones can't be had here). Idempotent: makes its own CA
# and a certificate for updates.example, trusts the CA (system store and Mono's), points
# updates.example at 127.0.0.1, runs every stubs/server/generate_*.py to lay out the content, and
# serves it with Debian's nginx:
#   https://updates.example/...   (443)  from stubs/server/.run/www/https
#   https://updates.example/launcher/... (L2Launcher's content) and http://127.0.0.1:8080/... (the same
#                                  over plain HTTP, which L2Launcher refuses) from stubs/server/.run/www/http
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run/ca" "$run/www/https" "$run/www/http" "$run/nginx"

if [ ! -s "$run/ca/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=L2Updater stand-in CA" \
    -keyout "$run/ca/ca.key" -out "$run/ca/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" \
    -keyout "$run/ca/server.key" -out "$run/ca/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:updates.example\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > "$run/ca/ext.cnf"
  openssl x509 -req -in "$run/ca/server.csr" -CA "$run/ca/ca.crt" -CAkey "$run/ca/ca.key" -CAcreateserial \
    -days 3650 -extfile "$run/ca/ext.cnf" -out "$run/ca/server.crt" 2>/dev/null
fi
if ! cmp -s "$run/ca/ca.crt" /usr/local/share/ca-certificates/l2updater-stand-in.crt; then
  cp "$run/ca/ca.crt" /usr/local/share/ca-certificates/l2updater-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
grep -q "updates.example" /etc/hosts || echo "127.0.0.1 updates.example" >> /etc/hosts

for generator in "$here"/generate_*.py; do
  [ -e "$generator" ] && python3 "$generator" "$run/www"
done

cat > "$run/nginx/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events { worker_connections 64; }
http {
  include /etc/nginx/mime.types;
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx;
  sendfile off;
  server {
    listen 127.0.0.1:443 ssl;
    server_name updates.example;
    ssl_certificate $run/ca/server.crt;
    ssl_certificate_key $run/ca/server.key;
    root $run/www/https;
    location /launcher/ { alias $run/www/http/; }
  }
  server {
    listen 127.0.0.1:8080;
    root $run/www/http;
  }
}
CONF
if [ -s "$run/nginx/nginx.pid" ] && kill -0 "$(cat "$run/nginx/nginx.pid")" 2>/dev/null; then
  nginx -c "$run/nginx/nginx.conf" -s reload
else
  pkill -f "nginx -c .*stubs/server/.run" 2>/dev/null || true
  nginx -c "$run/nginx/nginx.conf"
fi
echo "stand-in update server: https://updates.example/ and http://127.0.0.1:8080/ (content in $run/www)"
