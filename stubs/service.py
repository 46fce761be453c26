#!/usr/bin/env python3
# Stand-in for the program's own online service (PGBOOST_API): sign-in by link code, the free plan's
# daily cap, tickets, translation (letters turned into the other script, never canned), translation
# memory, updates, the store and Arabic patches. Usage: python3 service.py PORT
# Knobs (environment): PGBOOST_STUB_CAP (daily translations, 30), PGBOOST_STUB_TICKET_SECONDS (600),
# PGBOOST_STUB_UPDATE (a file served as the update), PGBOOST_STUB_UPDATE_VERSION (9.9.9),
# PGBOOST_STUB_UPDATE_SHA (announce this sha256 instead of the file's), PGBOOST_STUB_ARABIC (patch folders).
import hashlib, html, io, json, os, re, secrets, sys, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
CAP = int(os.environ.get("PGBOOST_STUB_CAP") or 30)
TICKET_LIFE = int(os.environ.get("PGBOOST_STUB_TICKET_SECONDS") or 600)
ARABIC = os.environ.get("PGBOOST_STUB_ARABIC") or os.path.join(HERE, "arabic")
lock = threading.Lock()
links = {}      # code -> token once approved, else None
accounts = {}   # token -> {name, plan, used, day}
tickets = {}    # ticket -> (token, expiry)
memory = {}     # (game, style) -> {k: answer}
votes = {}      # game id -> community requests

EN_AR = dict(zip("abcdefghijklmnopqrstuvwyz", "ابكديفجهيجكلمنوبقرستوفويز"), x="كس")
AR_EN = {"ا": "a", "أ": "a", "إ": "i", "آ": "a", "ب": "b", "ت": "t", "ث": "th", "ج": "g", "ح": "h",
         "خ": "kh", "د": "d", "ذ": "z", "ر": "r", "ز": "z", "س": "s", "ش": "sh", "ص": "s", "ض": "d",
         "ط": "t", "ظ": "z", "ع": "a", "غ": "gh", "ف": "f", "ق": "q", "ك": "k", "ل": "l", "م": "m",
         "ن": "n", "ه": "h", "و": "w", "ي": "y", "ى": "a", "ة": "a", "ئ": "e", "ؤ": "o", "،": ",",
         "؟": "?", "؛": ";"}


def turn(text, style):
    """Each line into the other script, letter by letter; one answer line per line asked."""
    out = []
    for line in text.replace("\r", "").split("\n"):
        if style == "reply":
            out.append("".join(AR_EN.get(c, "" if "\u0600" <= c <= "\u06ff" else c) for c in line))
        else:
            out.append("".join(EN_AR.get(c.lower(), c) for c in line))
    return "\n".join(out)


def mem_key(s):
    """Translator.MemKey: ASCII letters and digits, lower case, md5."""
    kept = "".join(c.lower() for c in s or "" if c.isascii() and c.isalnum())
    return hashlib.md5(kept.encode("ascii")).hexdigest()


def patch_zip(gid):
    """The patch folder for a game id (':' -> '_') zipped now, or None."""
    folder = os.path.join(ARABIC, re.sub(r"[^\w.-]", "_", gid))
    if not os.path.isdir(folder):
        return None
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(folder):
            for f in sorted(files):
                full = os.path.join(root, f)
                z.write(full, os.path.relpath(full, folder).replace(os.sep, "/"))
    return buf.getvalue()


def update_file():
    p = os.environ.get("PGBOOST_STUB_UPDATE")
    return p if p and os.path.isfile(p) else None


class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def log_message(self, *a):
        pass

    def send(self, code, obj=None, body=None, ctype="application/json; charset=utf-8"):
        data = body if body is not None else json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def bearer(self):
        a = self.headers.get("Authorization") or ""
        return a[7:] if a.startswith("Bearer ") else ""

    def account(self, tok=None):
        with lock:
            acc = accounts.get(tok or self.bearer())
            if acc and acc["day"] != time.strftime("%Y-%m-%d"):
                acc["used"], acc["day"] = 0, time.strftime("%Y-%m-%d")
            return acc

    def do_GET(self):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        p = u.path
        if p == "/me":
            acc = self.account()
            return self.send(200, dict(acc, cap=CAP)) if acc else self.send(401, {"error": "token"})
        m = re.fullmatch(r"/link/([A-Z0-9]+)", p)
        if m:
            with lock:
                if m.group(1) not in links:
                    return self.send(404, {"error": "code"})
                tok = links[m.group(1)]
            return self.send(200, {"state": "approved", "token": tok} if tok else {"state": "pending"})
        if p == "/approve":
            code = html.escape(q.get("code", ""))
            page = ("<!doctype html><meta charset=utf-8><title>PiGamerBoost</title><form method=post action=/approve>"
                    "<p>ربط البرنامج بالكود <b>%s</b></p><input type=hidden name=code value='%s'>"
                    "<button>وافق</button></form>" % (code, code))
            return self.send(200, body=page.encode("utf-8"), ctype="text/html; charset=utf-8")
        if p == "/memory":
            if not self.account():
                return self.send(401, {"error": "token"})
            with lock:
                got = memory.get((q.get("game", ""), q.get("style", "")), {})
                return self.send(200, [{"k": k, "a": a} for k, a in got.items()])
        if p == "/update":
            f = update_file()
            if not f:
                return self.send(200, {"version": "0.0.0", "url": "", "sha256": "", "notes": ""})
            sha = os.environ.get("PGBOOST_STUB_UPDATE_SHA") or hashlib.sha256(open(f, "rb").read()).hexdigest()
            host = self.headers.get("Host")
            return self.send(200, {"version": os.environ.get("PGBOOST_STUB_UPDATE_VERSION") or "9.9.9",
                                   "url": "http://%s/update/file" % host, "sha256": sha,
                                   "notes": "تحسينات وإصلاحات"})
        if p == "/update/file":
            f = update_file()
            return self.send(200, body=open(f, "rb").read(), ctype="application/octet-stream") if f else self.send(404, {})
        if p == "/store":
            with open(os.path.join(HERE, "products.json"), encoding="utf-8") as f:
                return self.send(200, json.loads(f.read().replace("{host}", self.headers.get("Host"))))
        m = re.fullmatch(r"/arabic/([^/]+)(/zip)?", p)
        if m:
            gid = unquote(m.group(1))
            z = patch_zip(gid)
            if m.group(2):
                return self.send(200, body=z, ctype="application/zip") if z else self.send(404, {})
            with lock:
                v = votes.get(gid, 0)
            if not z:
                return self.send(200, {"id": gid, "available": False, "votes": v})
            return self.send(200, {"id": gid, "available": True, "version": "1.0", "size": len(z),
                                   "sha256": hashlib.sha256(z).hexdigest(), "votes": v})
        self.send(404, {"error": "route"})

    def do_POST(self):
        p = urlsplit(self.path).path
        raw = self.body()
        if p == "/link":
            code = secrets.token_hex(3).upper()
            with lock:
                links[code] = None
            return self.send(200, {"code": code, "url": "http://%s/approve?code=%s" % (self.headers.get("Host"), code)})
        if p == "/approve":
            code = parse_qs(raw.decode("utf-8")).get("code", [""])[0]
            with lock:
                if code not in links:
                    return self.send(404, body="الكود ده مش موجود".encode("utf-8"), ctype="text/plain; charset=utf-8")
                if not links[code]:
                    tok = secrets.token_hex(16)
                    accounts[tok] = {"name": "player-" + code.lower(), "plan": "free", "used": 0, "day": time.strftime("%Y-%m-%d")}
                    links[code] = tok
            return self.send(200, body="تمام، البرنامج اتربط بحسابك".encode("utf-8"), ctype="text/plain; charset=utf-8")
        if p == "/ticket":
            if not self.account():
                return self.send(401, {"error": "token"})
            t = secrets.token_hex(12)
            with lock:
                tickets[t] = (self.bearer(), time.time() + TICKET_LIFE)
            return self.send(200, {"ticket": t, "expiresIn": TICKET_LIFE})
        m = re.fullmatch(r"/arabic/([^/]+)/community", p)
        if m:
            gid = unquote(m.group(1))
            with lock:
                votes[gid] = votes.get(gid, 0) + 1
                return self.send(200, {"votes": votes[gid]})
        if p in ("/fast", "/translate"):
            tok = None
            if p == "/fast":
                with lock:
                    tok, exp = tickets.get(self.bearer(), ("", 0))
                if exp < time.time():
                    return self.send(401, {"error": "ticket"})
            acc = self.account(tok)
            if not acc:
                return self.send(401, {"error": "token"})
            o = json.loads(raw.decode("utf-8") or "{}")
            with lock:
                if acc["used"] >= CAP:
                    return self.send(429, {"error": "cap", "cap": CAP})
                acc["used"] += 1
            text, style = o.get("text", ""), o.get("style", "")
            answer = turn(text, style)
            with lock:
                memory.setdefault((o.get("game", ""), style), {})[mem_key(text)] = answer
            if p == "/translate":
                return self.send(200, {"text": answer, "used": acc["used"], "cap": CAP})
            # the fast road streams the answer in a few pieces, the connection closing at the end
            self.send_response(200)
            self.send_header("Content-Type", "text/plain; charset=utf-8")
            self.end_headers()
            data = answer.encode("utf-8")
            step = max(1, len(data) // 3 + 1)
            for i in range(0, len(data), step):
                self.wfile.write(data[i:i + step])
                self.wfile.flush()
                time.sleep(0.3)
            return
        self.send(404, {"error": "route"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8731), H).serve_forever()
