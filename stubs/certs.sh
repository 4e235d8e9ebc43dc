#!/usr/bin/env bash
# Stand-in support, not part of the program: makes a local test CA and one server certificate for
# the stand-in servers (the sync server's name budget-sync.example, and localhost for SMTP), and
# makes the CA trusted system-wide and by Mono. Needs root. Prints the folder that holds
# server.crt and server.key. Run again: it reuses what it made.
set -euo pipefail
dir=${ROZPOCITANO_CERTS:-/var/lib/rozpocitano-stubs}
mkdir -p "$dir"; cd "$dir"
if [ ! -s server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=Rozpocitano stand-in CA" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=budget-sync.example" 2>/dev/null
  printf 'subjectAltName=DNS:budget-sync.example,DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > ext.cnf
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 -extfile ext.cnf 2>/dev/null
fi
cp ca.crt /usr/local/share/ca-certificates/rozpocitano-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
echo "$dir"
