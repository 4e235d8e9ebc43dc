#!/usr/bin/env bash
# Stand-in support, not part of the program: starts the SMTP stand-in (stubs/smtp.py, Debian's
# python3-aiosmtpd) in the background on 127.0.0.1:587 and waits until the port answers.
# Usage: stubs/smtp.sh [mail folder]   (default /tmp/rozpocitano-mail). Needs root (port 587, certs.sh).
# Prints the server's process id; stop it with: kill <id>. Its log is <mail folder>.log.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mail=${1:-/tmp/rozpocitano-mail}
certs=$(bash "$here/certs.sh")
mkdir -p "$mail"
/usr/bin/python3 "$here/smtp.py" "$mail" "$certs" >"$mail.log" 2>&1 &
pid=$!
for _ in $(seq 1 100); do
  if (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null; then echo "$pid"; exit 0; fi
  kill -0 "$pid" 2>/dev/null || break
  sleep 0.1
done
cat "$mail.log" >&2; echo "SMTP stand-in did not start" >&2; exit 1
