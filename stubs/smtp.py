#!/usr/bin/python3
# Stand-in, not part of the program: a local SMTP server in place of the real mail server the
# program sends through (PIN recovery codes, backups by e-mail). Debian's python3-aiosmtpd on
# 127.0.0.1:587 with STARTTLS (certificate from stubs/certs.sh) and AUTH LOGIN/PLAIN after STARTTLS
# (any user name and password is accepted). Each message is delivered nowhere: it is kept in a folder
# as NNNN-<time>.eml (exactly as received) and NNNN-<time>.txt (headers and text parts decoded).
# Usage: smtp.py [mail folder] [cert folder]   (defaults /tmp/rozpocitano-mail and certs.sh's folder)
import signal, email, email.policy, itertools, os, ssl, subprocess, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

here = os.path.dirname(os.path.abspath(__file__))
out = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else "/tmp/rozpocitano-mail")
certs = sys.argv[2] if len(sys.argv) > 2 else subprocess.check_output(["bash", os.path.join(here, "certs.sh")], text=True).strip()
host = os.environ.get("SMTP_HOST", "127.0.0.1")
port = int(os.environ.get("SMTP_PORT", "587"))
os.makedirs(out, exist_ok=True)
counter = itertools.count(len([f for f in os.listdir(out) if f.endswith(".eml")]) + 1)


def readable(raw):
    msg = email.message_from_bytes(raw, policy=email.policy.default)
    lines = ["%s: %s" % (k, msg[k]) for k in ("From", "To", "Cc", "Subject", "Date") if msg[k]]
    for part in msg.walk():
        if part.is_multipart():
            continue
        name = part.get_filename()
        if name:
            lines.append("[příloha %s, %s, %d B]" % (name, part.get_content_type(), len(part.get_payload(decode=True) or b"")))
        elif part.get_content_maintype() == "text":
            lines += ["", part.get_content()]
    return "\n".join(lines) + "\n"


class Keep:
    async def handle_DATA(self, server, session, envelope):
        base = os.path.join(out, "%04d-%s" % (next(counter), time.strftime("%Y%m%d-%H%M%S")))
        raw = envelope.original_content or envelope.content
        with open(base + ".eml", "wb") as f:
            f.write(raw)
        try:
            text = readable(raw)
        except Exception as e:
            text = "(nelze rozložit: %s)\n" % e
        with open(base + ".txt", "w", encoding="utf-8") as f:
            f.write("Obálka: %s -> %s (přihlášen %s)\n%s" % (envelope.mail_from, ", ".join(envelope.rcpt_tos), session.authenticated and session.auth_data.login.decode(errors="replace"), text))
        print("uloženo", base + ".eml", flush=True)
        return "250 Message accepted for delivery"


def anyone(server, session, envelope, mechanism, auth_data):
    # Any non-empty login is accepted; there is no real mailbox behind this server.
    return AuthResult(success=bool(auth_data.login), auth_data=auth_data)


tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
tls.load_cert_chain(os.path.join(certs, "server.crt"), os.path.join(certs, "server.key"))
# Mono 6.8's own TLS (Debian builds it without BoringSSL) offers only SHA-1 signature algorithms,
# which OpenSSL 3 refuses from security level 1 up; level 0 lets the program's SmtpClient connect.
tls.set_ciphers("DEFAULT:@SECLEVEL=0")
ctl = Controller(Keep(), hostname=host, port=port, server_hostname="localhost", tls_context=tls,
                 require_starttls=True, auth_required=True, auth_require_tls=True, authenticator=anyone)
signal.pthread_sigmask(signal.SIG_BLOCK, {signal.SIGINT, signal.SIGTERM})
ctl.start()
print("SMTP stand-in na %s:%d, pošta do %s" % (host, port, out), flush=True)
try:
    signal.sigwait({signal.SIGINT, signal.SIGTERM})
finally:
    ctl.stop()
