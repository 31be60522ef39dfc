#!/usr/bin/env python3
"""Stand-in for the eIDAS signing server (a sign-in service), for trying vsc on this machine.

Listens on the host and port of [Server] Url in p11eidas.cnf. Its discovery document names the
authorize, token and logout addresses. authorize signs the test user in at
once and redirects to the redirect URI with code and state; the redirect URI answers a small page;
token trades a code for a random access token with an expiry; signidentities answers the user's
identities (certificates in base64, read from the folder stubs/install.sh made); logout drops the
token. Tokens live in memory. Usage: eidas-server.py P11EIDAS_CNF CARD_DIR [TOKEN_LIFETIME_SECONDS]
"""
import base64, configparser, glob, json, os, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

config = configparser.ConfigParser()
config.read(sys.argv[1])
server_url = urlsplit(config["Server"]["Url"])
client_id = config["Server"]["ClientId"]
redirect_path = urlsplit(config["Server"]["RedirectUri"]).path
card_dir = sys.argv[2]
lifetime = int(sys.argv[3]) if len(sys.argv) > 3 else 3600
with open(os.path.join(card_dir, "user.txt")) as f:
    test_user = f.read().strip()

codes = {}   # code -> scope
tokens = {}  # token -> expiry


def page(title):
    return f"<html><head><title>{title}</title></head><body>{title}</body></html>"


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("eidas-server: " + (fmt % args) + "\n")
        sys.stderr.flush()

    def answer(self, status, body, content_type="application/json", headers=()):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def bearer(self):
        """The request's token: None when absent, False when unknown or expired."""
        header = self.headers.get("Authorization", "")
        if not header.startswith("Bearer "):
            return None
        token = header[len("Bearer "):]
        return token if tokens.get(token, 0) > time.time() else False

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/.well-known/openid-configuration":
            base = config["Server"]["Url"].rstrip("/")
            self.answer(200, json.dumps({"issuer": base, "authorization_endpoint": base + "/authorize",
                                         "token_endpoint": base + "/token", "end_session_endpoint": base + "/logout"}))
        elif url.path == "/authorize":
            target = query.get("redirect_uri", "")
            if query.get("client_id") != client_id:
                result = {"error": "unauthorized_client", "error_description": "Unknown client " + query.get("client_id", "")}
            else:
                code = secrets.token_urlsafe(16)
                codes[code] = query.get("scope", "")
                result = {"code": code}
            result["state"] = query.get("state", "")
            self.answer(302, "", "text/html", [("Location", target + "?" + urlencode(result))])
        elif url.path == redirect_path:
            self.answer(200, page("Signed in"), "text/html")
        elif url.path == "/logout":
            self.answer(200, page("Signed out"), "text/html")
        elif url.path == "/signidentities":
            if not self.bearer():
                self.answer(401, json.dumps({"error": "invalid_token"}))
                return
            identities = []
            for path in sorted(glob.glob(os.path.join(card_dir, "identity-*.der"))):
                with open(path, "rb") as f:
                    identities.append({"label": os.path.basename(path)[len("identity-"):-4],
                                       "certificate": base64.b64encode(f.read()).decode()})
            self.answer(200, json.dumps({"user": test_user, "identities": identities}))
        else:
            self.answer(404, json.dumps({"error": "not_found"}))

    def do_POST(self):
        length = int(self.headers.get("Content-Length", "0"))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        path = urlsplit(self.path).path
        bearer = self.bearer()
        if path == "/token":
            if bearer is False:
                self.answer(401, json.dumps({"error": "invalid_token"}))
            elif form.get("code") not in codes:
                self.answer(400, json.dumps({"error": "invalid_grant"}))
            else:
                del codes[form["code"]]
                token = secrets.token_urlsafe(24)
                tokens[token] = time.time() + lifetime
                self.answer(200, json.dumps({"access_token": token, "token_type": "Bearer",
                                             "expires_in": lifetime, "user": test_user}))
        elif path == "/logout":
            header = self.headers.get("Authorization", "")
            tokens.pop(header[len("Bearer "):], None)
            self.answer(200, json.dumps({}))
        else:
            self.answer(404, json.dumps({"error": "not_found"}))


ThreadingHTTPServer((server_url.hostname, server_url.port), Handler).serve_forever()
