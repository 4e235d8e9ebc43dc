#!/usr/bin/python3
# Stand-in, not part of the program: a small working replacement for the sync server
# https://budget-sync.example/sync/accounts.php and /sync/index.php, written from the client code
# (MainWindow.FormStates.cs AccountAsync, Sync.cs SyncClient). Debian's python3, standard library only.
#
# accounts.php (POST JSON {"action","address","key","name"}): accounts are keyed by the e-mail; the
#   client's derived key is stored only as a salted PBKDF2 hash. "register" answers 202 (409 if the
#   address exists, 400 for a bad address or key); "login" answers 401 for an unknown address or a
#   wrong key, 403 while the address is unconfirmed, else 200 {"credential":"<32 hex account
#   id>.<64 hex>","name":...} with a new token secret per login (kept as a SHA-256 hash).
# Confirmation: no e-mail leaves this machine and no link can be opened from a mail client here,
#   so register writes the confirmation e-mail as a text file to <data>/mail/ holding the link
#   https://budget-sync.example/sync/accounts.php?confirm=<token>. Opening that link (a GET, e.g.
#   `curl <link>`, or `stubs/sync_server.sh confirm <e-mail>`) confirms the account.
# index.php: one opaque blob per account with a numeric revision. Every request needs
#   X-Rozpocitano-Sync-Version: 2 (else 426) and X-Rozpocitano-Authorization: Bearer <credential>
#   (else 401). GET gives 200 with ETag "<revision>" and the blob, or 204 with ETag "0" when nothing
#   is stored; PUT with If-Match of the current revision stores the body, raises the revision and
#   answers 204, another revision gives 412, a body above 8 MiB gives 413.
#
# Usage: sync_server.py <data folder> <cert folder> [host] [port]   (defaults 127.0.0.1 443)
import hashlib, hmac, json, os, re, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

MAX_BLOB = 8388608
data = os.path.abspath(sys.argv[1])
certs = sys.argv[2]
host = sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1"
port = int(sys.argv[4]) if len(sys.argv) > 4 else 443
lock = threading.Lock()
os.makedirs(os.path.join(data, "blobs"), exist_ok=True)
os.makedirs(os.path.join(data, "mail"), exist_ok=True)
accounts_file = os.path.join(data, "accounts.json")


def atomic(path, content):
    temp = path + ".tmp"
    with open(temp, "wb") as f:
        f.write(content)
    os.replace(temp, path)


def load():
    if not os.path.exists(accounts_file):
        return {}
    with open(accounts_file, encoding="utf-8") as f:
        return json.load(f)


def save(accounts):
    atomic(accounts_file, json.dumps(accounts, indent=1, ensure_ascii=False).encode("utf-8"))


def slow_hash(key, salt):
    return hashlib.pbkdf2_hmac("sha256", key.encode("ascii"), bytes.fromhex(salt), 100000).hex()


def revision(account_id):
    path = os.path.join(data, "blobs", account_id + ".rev")
    return int(open(path).read()) if os.path.exists(path) else 0


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open and answers Expect: 100-continue

    def reply(self, status, body=b"", headers=None):
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if status != 204:
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204 and body:
            self.wfile.write(body)

    def body(self, limit):
        length = int(self.headers.get("Content-Length") or 0)
        if length > limit:
            self.close_connection = True
            return None
        return self.rfile.read(length)

    # accounts.php -------------------------------------------------------------------------------
    def accounts_post(self):
        raw = self.body(65536)
        try:
            request = json.loads(raw.decode("utf-8"))
            action, address, key = request["action"], request["address"].strip().lower(), request["key"]
            name = str(request.get("name") or "")[:200]
        except Exception:
            return self.reply(400)
        if action not in ("register", "login") or not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", address) or not re.fullmatch(r"[a-f0-9]{64}", key or ""):
            return self.reply(400)
        with lock:
            accounts = load()
            account = accounts.get(address)
            if action == "register":
                if account is not None:
                    return self.reply(409)
                salt, token = secrets.token_hex(16), secrets.token_hex(20)
                accounts[address] = {"id": secrets.token_hex(16), "name": name, "salt": salt, "hash": slow_hash(key, salt),
                                     "confirmed": False, "confirm": token, "tokens": []}
                save(accounts)
                link = "https://budget-sync.example/sync/accounts.php?confirm=" + token
                mail = "To: %s\nSubject: Potvrď e-mail pro Rozpočítáno\n\nÚčet potvrdíš otevřením odkazu:\n%s\n" % (address, link)
                atomic(os.path.join(data, "mail", "%d-%s.txt" % (time.time() * 1000, address)), mail.encode("utf-8"))
                return self.reply(202)
            if account is None or not hmac.compare_digest(slow_hash(key, account["salt"]), account["hash"]):
                return self.reply(401)
            if not account["confirmed"]:
                return self.reply(403)
            secret = secrets.token_hex(32)
            account["tokens"].append(hashlib.sha256(secret.encode()).hexdigest())
            save(accounts)
        answer = json.dumps({"credential": account["id"] + "." + secret, "name": account["name"]}).encode("utf-8")
        self.reply(200, answer, {"Content-Type": "application/json; charset=utf-8"})

    def accounts_confirm(self, token):
        with lock:
            accounts = load()
            for account in accounts.values():
                if token and hmac.compare_digest(account.get("confirm") or "", token):
                    account["confirmed"], account["confirm"] = True, None
                    save(accounts)
                    return self.reply(200, "E-mail je potvrzený.\n".encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"})
        self.reply(404, "Odkaz neplatí.\n".encode("utf-8"), {"Content-Type": "text/plain; charset=utf-8"})

    # index.php ----------------------------------------------------------------------------------
    def account_of_request(self):
        match = re.fullmatch(r"Bearer ([a-f0-9]{32})\.([a-f0-9]{64})", self.headers.get("X-Rozpocitano-Authorization") or "")
        if not match:
            return None
        digest = hashlib.sha256(match.group(2).encode()).hexdigest()
        for account in load().values():
            if account["id"] == match.group(1) and account["confirmed"] and any(hmac.compare_digest(digest, t) for t in account["tokens"]):
                return account["id"]
        return None

    def index(self, method):
        if self.headers.get("X-Rozpocitano-Sync-Version") != "2":
            self.close_connection = True
            return self.reply(426)
        with lock:
            account_id = self.account_of_request()
            if account_id is None:
                self.close_connection = True
                return self.reply(401)
            blob = os.path.join(data, "blobs", account_id + ".blob")
            current = revision(account_id)
            if method == "GET":
                if not os.path.exists(blob):
                    return self.reply(204, headers={"ETag": '"0"'})
                with open(blob, "rb") as f:
                    content = f.read()
                return self.reply(200, content, {"ETag": '"%d"' % current, "Content-Type": "application/octet-stream"})
            if self.headers.get("If-Match") is None:
                self.close_connection = True
                return self.reply(428)
            content = self.body(MAX_BLOB)
            if content is None:
                return self.reply(413)
            if self.headers.get("If-Match").strip() != '"%d"' % current:
                return self.reply(412)
            atomic(blob, content)
            atomic(os.path.join(data, "blobs", account_id + ".rev"), str(current + 1).encode())
            self.reply(204, headers={"ETag": '"%d"' % (current + 1)})

    # routing ------------------------------------------------------------------------------------
    def route(self, method):
        url = urlsplit(self.path)
        if url.path == "/sync/accounts.php" and method == "POST":
            return self.accounts_post()
        if url.path == "/sync/accounts.php" and method == "GET":
            return self.accounts_confirm((parse_qs(url.query).get("confirm") or [""])[0])
        if url.path == "/sync/index.php" and method in ("GET", "PUT"):
            return self.index(method)
        self.close_connection = True
        self.reply(404 if url.path not in ("/sync/accounts.php", "/sync/index.php") else 405)

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (time.strftime("%H:%M:%S"), fmt % args))


server = ThreadingHTTPServer((host, port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(certs, "server.crt"), os.path.join(certs, "server.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
print("sync stand-in on https://%s:%d, data in %s" % (host, port, data), flush=True)
server.serve_forever()
