#!/usr/bin/env python3
# Stand-in for the Steam store's public web API (PGBOOST_STEAM): the two calls the program makes,
# /api/storesearch/ (searches catalogue.json by name) and /api/appdetails (that catalogue's
# requirement texts), in the store's own JSON shapes. Usage: python3 steam.py PORT
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))


def catalogue():
    with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
        return json.load(f)


class H(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def send(self, code, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        img = "http://%s/img/%%d.jpg" % self.headers.get("Host")
        if u.path == "/api/storesearch/":
            words = re.findall(r"\w+", q.get("term", "").lower())
            items = [{"type": "app", "name": g["name"], "id": g["id"], "tiny_image": img % g["id"]}
                     for g in catalogue() if words and all(w in g["name"].lower() for w in words)]
            return self.send(200, {"total": len(items), "items": items})
        if u.path == "/api/appdetails":
            out = {}
            for i in q.get("appids", "").split(","):
                g = next((g for g in catalogue() if str(g["id"]) == i), None)
                out[i] = {"success": False} if not g else {"success": True, "data": {
                    "type": "game", "name": g["name"], "steam_appid": g["id"], "header_image": img % g["id"],
                    "pc_requirements": {k: g[k] for k in ("minimum", "recommended") if g[k]}}}
            return self.send(200, out)
        self.send(404, {})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8732), H).serve_forever()
