#!/usr/bin/env bash
# Stand-in support, not part of the program: starts the sync stand-in (stubs/sync_server.py) in the
# background on 127.0.0.1:443 for the name budget-sync.example, with the certificate from
# stubs/certs.sh, adds "127.0.0.1 budget-sync.example" to /etc/hosts if missing, and waits until
# it answers. Needs root (port 443, /etc/hosts, certs.sh).
# Usage: stubs/sync_server.sh [data folder]   (default $ROZPOCITANO_SYNC_DATA or
#          /var/lib/rozpocitano-stubs/sync); prints the server's process id (stop it: kill <id>);
#          its log is <data folder>.log. If a server already answers there, prints nothing more.
#        stubs/sync_server.sh confirm <e-mail> [data folder]: opens the confirmation link of the
#          newest confirmation e-mail the stand-in wrote for that address (<data>/mail/).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ "${1:-}" = confirm ]; then
  data=${3:-${ROZPOCITANO_SYNC_DATA:-/var/lib/rozpocitano-stubs/sync}}
  address=$(echo "$2" | tr 'A-Z' 'a-z')
  mail=$(ls -1 "$data/mail/"*"-$address.txt" | sort -n | tail -1)
  link=$(grep -o 'https://budget-sync.example/sync/accounts.php?confirm=[a-f0-9]*' "$mail")
  /usr/bin/python3 -c 'import sys, urllib.request; print(urllib.request.urlopen(sys.argv[1]).read().decode().strip())' "$link"
  exit 0
fi
data=${1:-${ROZPOCITANO_SYNC_DATA:-/var/lib/rozpocitano-stubs/sync}}
certs=$(bash "$here/certs.sh")
grep -qE '^127\.0\.0\.1[[:space:]]+budget-sync\.example([[:space:]]|$)' /etc/hosts || echo "127.0.0.1 budget-sync.example" >> /etc/hosts
answers() { /usr/bin/python3 -c 'import urllib.request, urllib.error
try: urllib.request.urlopen("https://budget-sync.example/sync/index.php", timeout=2)
except urllib.error.HTTPError: pass' 2>/dev/null; }
if answers; then exit 0; fi
mkdir -p "$data"
/usr/bin/python3 "$here/sync_server.py" "$data" "$certs" >"$data.log" 2>&1 &
pid=$!
for _ in $(seq 1 100); do
  if answers; then echo "$pid"; exit 0; fi
  kill -0 "$pid" 2>/dev/null || break
  sleep 0.1
done
cat "$data.log" >&2; echo "sync stand-in did not start" >&2; exit 1
