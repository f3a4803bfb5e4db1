#!/bin/sh
# Stand-in for the retired MSN service: makes the TLS certificate of its Nexus/login server and makes Mono trust it.
# Each run makes its own CA name: Mono picks among trusted CAs by name.
# Usage: make-cert.sh <folder>   -> <folder>/msn-ca.pem (trusted for $HOME's Mono user store) and <folder>/msn-server.pfx
set -e
d=$1
mkdir -p "$d"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Shaim test MSN CA $(date +%s)-$$" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
  -keyout "$d/msn-ca.key" -out "$d/msn-ca.pem" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=nexus.passport.com" -keyout "$d/msn-server.key" -out "$d/msn-server.csr" 2>/dev/null
printf 'subjectAltName=DNS:nexus.passport.com,DNS:localhost\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > "$d/msn-server.ext"
openssl x509 -req -in "$d/msn-server.csr" -CA "$d/msn-ca.pem" -CAkey "$d/msn-ca.key" -CAcreateserial -days 30 \
  -extfile "$d/msn-server.ext" -out "$d/msn-server.pem" 2>/dev/null
# Mono reads only the older PKCS#12 ciphers
openssl pkcs12 -export -in "$d/msn-server.pem" -inkey "$d/msn-server.key" -certfile "$d/msn-ca.pem" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$d/msn-server.pfx"
cert-sync --quiet --user "$d/msn-ca.pem"
