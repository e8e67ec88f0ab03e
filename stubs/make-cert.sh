#!/usr/bin/env bash
# Creates a self-signed localhost certificate for the stand-in servers:
#   stubs/cert/localhost.pfx (no password) and stubs/cert/localhost.crt (PEM).
# Does nothing if the pfx already exists.
set -e
dir="$(cd "$(dirname "$0")" && pwd)/cert"
mkdir -p "$dir"
if [ -f "$dir/localhost.pfx" ]; then
  echo "exists: $dir/localhost.pfx"
  exit 0
fi
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 \
  -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
  -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=digitalSignature,keyEncipherment,keyCertSign" \
  -addext "extendedKeyUsage=serverAuth"
openssl pkcs12 -export -out "$dir/localhost.pfx" \
  -inkey "$dir/localhost.key" -in "$dir/localhost.crt" -passout pass:
rm -f "$dir/localhost.key"
echo "created: $dir/localhost.pfx and $dir/localhost.crt"
