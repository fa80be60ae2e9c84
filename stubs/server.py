#!/usr/bin/env python3
"""Stand-in for the FonBook server that the Melder talks to; the real server is not part of
this project. It serves the Melder's API under /api/melder/, the web sign-in through a one-time
code, three small pages (/login, /, /hub) and the answer to the Melder's UDP search.

The phone system and the colleagues are stood in for by POST /stub/send: its JSON body goes as
one message to the streams of the user named by ?to=USER, or of all users without it, e.g.
{"tag":"ring","call":"c1","title":..,"body":..}, {"call_update":"c1","text":..}, {"call_end":"c1"},
{"tag":"missed"|"task","title":..,"body":..,"url":"/hub"}, {"consult":"q1","title":..,"body":..},
{"consult_close":"q1"}.
Users come from users.txt beside this file (or --users). Tokens live in memory only.
"""
import argparse, json, os, queue, secrets, socket, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

VERSION = "1.0-stub"
STATI = ("da", "termin", "pause", "aussen", "weg")
lock = threading.Lock()
users = {}     # user -> (password, display name, forwarding number)
tokens = {}    # token -> user
streams = {}   # token -> queues of its open streams
status = {}    # user -> status key
codes = {}     # one-time web code -> user
sessions = {}  # browser cookie -> user


def log(*a):
    sys.stdout.write(" ".join(map(str, (time.strftime("%H:%M:%S"),) + a)) + "\n")
    sys.stdout.flush()


def load_users(path):
    with open(path, encoding="utf-8") as f:
        for line in f:
            p = [x.strip() for x in line.split(";")]
            if len(p) >= 3 and not p[0].startswith("#"):
                users[p[0]] = (p[1], p[2], p[3] if len(p) > 3 else "")


def send(msg, to=None, but=None):
    """Queues msg for every open stream of user to (all users if None), except user but's."""
    n = 0
    with lock:
        for tok, qs in streams.items():
            if (to is None or tokens.get(tok) == to) and tokens.get(tok) != but:
                for q in qs:
                    q.put(msg)
                    n += 1
    return n


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        log(self.address_string(), fmt % a)

    def reply(self, code, body=b"", ctype="text/html; charset=utf-8", headers=()):
        self.send_response(code)
        for h in headers:
            self.send_header(*h)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, d):
        self.reply(200, json.dumps(d, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def redirect(self, to, headers=()):
        self.reply(302, headers=((("Location", to),) + tuple(headers)))

    def page(self, title, text):
        self.reply(200, ("<!doctype html><meta charset=utf-8><title>%s</title><h1>%s</h1><p>%s</p>"
                         % (title, title, text)).encode("utf-8"))

    def do_GET(self):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        if u.path == "/api/melder/stream":
            return self.stream(q.get("t", ""))
        if u.path == "/melder/web":
            with lock:
                user = codes.pop(q.get("c", ""), None)
            if user is None:
                log("web code refused")
                return self.redirect("/login")
            sid = secrets.token_hex(16)
            with lock:
                sessions[sid] = user
            log("web sign-in", user)
            to = q.get("to", "/")
            return self.redirect(quote(to if to.startswith("/") else "/", safe="/?=&"),
                                 [("Set-Cookie", "fb=%s; Path=/; HttpOnly" % sid)])
        if u.path == "/login":
            return self.page("FonBook – Anmelden", "Bitte über den FonBook Melder anmelden.")
        if u.path in ("/", "/hub"):
            cookie = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
            user = sessions.get(cookie.get("fb", ""))
            if user is None:
                return self.redirect("/login")
            if u.path == "/":
                return self.page("FonBook", "Angemeldet als " + users[user][1])
            return self.page("FonBook – Anrufzentrale", ", ".join(
                "%s: %s" % (users[n][1], status.get(n, "-")) for n in sorted(users)))
        self.reply(404, b"nicht gefunden")

    def stream(self, tok):
        with lock:
            user = tokens.get(tok)
            if user is not None:
                q = queue.Queue()
                streams.setdefault(tok, []).append(q)
        if user is None:
            log("stream refused: unknown token")
            return self.reply(403, b"Anmeldung ungueltig")
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-cache")
        self.end_headers()
        log("stream open", user)
        try:
            while True:
                try:
                    m = q.get(timeout=20)
                except queue.Empty:
                    self.wfile.write(b": ping\n\n")
                    self.wfile.flush()
                    continue
                if m is None:
                    break
                self.wfile.write(("data: " + json.dumps(m, ensure_ascii=False) + "\n\n").encode("utf-8"))
                self.wfile.flush()
        except OSError:
            pass
        finally:
            with lock:
                if q in streams.get(tok, []):
                    streams[tok].remove(q)
            log("stream closed", user)

    def do_POST(self):
        path = urlsplit(self.path).path
        try:
            d = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        except ValueError:
            return self.json({"error": "Ungültige Anfrage."})
        if path == "/stub/send":
            to = parse_qs(urlsplit(self.path).query).get("to", [None])[0]
            n = send(d, to)
            log("sent to", to or "all", "(%d streams):" % n, json.dumps(d, ensure_ascii=False))
            return self.json({"ok": True, "streams": n})
        if path == "/api/melder/login":
            user = d.get("user", "")
            if user not in users or users[user][0] != d.get("pw"):
                log("login refused:", user)
                return self.json({"error": "Benutzername oder Kennwort ist falsch."})
            tok = secrets.token_hex(16)
            with lock:
                tokens[tok] = user
            log("login", user, "from", d.get("host", "?"))
            return self.json({"token": tok, "name": users[user][1]})
        with lock:
            user = tokens.get(d.get("t", ""))
        if path == "/api/melder/logout":
            with lock:
                tokens.pop(d.get("t", ""), None)
                for q in streams.pop(d.get("t", ""), []):
                    q.put(None)
            log("logout", user)
            return self.json({"ok": True})
        if user is None:
            return self.json({"error": "Nicht angemeldet – bitte im Melder neu anmelden."})
        if path == "/api/melder/status":
            st = d.get("status")
            if st not in STATI:
                return self.json({"error": "Unbekannter Status: %s" % st})
            status[user] = st
            log("status", user, st)
            send({"status": st}, user)
            fwd = users[user][2]
            return self.json({"ok": True, "note": "Anrufe werden auf %s umgeleitet." % fwd if st == "aussen" and fwd else ""})
        if path == "/api/melder/consult":
            log("consult", d.get("id"), "answer", d.get("answer"), "from", user)
            send({"consult_close": d.get("id")}, but=user)
            return self.json({"ok": True})
        if path == "/api/melder/webcode":
            code = secrets.token_urlsafe(12)
            with lock:
                codes[code] = user
            return self.json({"code": code})
        self.reply(404, b"nicht gefunden")


def answer_search(sock, name, port, lan):
    while True:
        data, addr = sock.recvfrom(512)
        if data.strip() == b"FONBOOK?":
            log("search from", addr[0])
            sock.sendto(json.dumps({"fonbook": True, "name": name, "version": VERSION, "port": port, "lan": lan}).encode(), addr)


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--port", type=int, default=8085)
    ap.add_argument("--bind", default="", help="address to listen on (default: all)")
    ap.add_argument("--name", default=socket.gethostname(), help="name in the search answer")
    ap.add_argument("--users", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "users.txt"))
    ap.add_argument("--no-udp", action="store_true", help="do not answer the UDP search")
    a = ap.parse_args()
    load_users(a.users)
    srv = ThreadingHTTPServer((a.bind, a.port), Handler)
    srv.daemon_threads = True
    if not a.no_udp:
        u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        u.bind(("", 38085))
        threading.Thread(target=answer_search, args=(u, a.name, a.port, a.bind != "localhost" and not a.bind.startswith("127.")), daemon=True).start()
    log("FonBook stand-in %s on %s:%d, %d users, UDP search %s" % (VERSION, a.bind or "*", a.port, len(users), "off" if a.no_udp else "on"))
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
