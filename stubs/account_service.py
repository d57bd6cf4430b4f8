#!/usr/bin/python3
"""Stand-in for the services Galvanor VPN talks to over HTTPS, on one port of this machine:
the account service's v1 API (api.galvanor.test), the panel download its subscription link points
to, the Stripe checkout and portal pages (billing stand-in: a checkout stays unpaid unless a test's
own call to /stand-in/pay marks it paid), Apple's sign-in callback, Google's token endpoint
(oauth2.googleapis.com) with the consent step that Google's page would take, and the update server
(a signed latest.json, its .sig and the package). Accounts live in memory; codes that the service
would email are appended to the outbox file."""
import argparse
import base64
import hashlib
import hmac
import json
import os
import pickle
import secrets
import subprocess
import threading
import time
import uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlencode, urlsplit
import ssl

API = "api.galvanor.test"
GOOGLE = "oauth2.googleapis.com"
DEVICE_LIMIT = 3
PLANS = [
    {"product_id": "net.galvanor.vpn.monthly", "amount": 999, "currency": "usd", "months": 1},
    {"product_id": "net.galvanor.vpn.sixmonth", "amount": 4999, "currency": "usd", "months": 6},
    {"product_id": "net.galvanor.vpn.yearly", "amount": 8999, "currency": "usd", "months": 12},
]
NO_END = "0001-01-01T00:00:00+00:00"


class Error(Exception):
    def __init__(self, status, code):
        super().__init__(code)
        self.status, self.code = status, code


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def pkce(verifier):
    return b64url(hashlib.sha256(verifier.encode()).digest())


def now():
    return datetime.now(timezone.utc)


def iso(moment):
    return moment.isoformat()


def hashed(password):
    return hashlib.sha256(("galvanor-stand-in:" + password).encode()).hexdigest()


class Service:
    def __init__(self, args):
        self.lock = threading.RLock()
        self.outbox = args.outbox
        self.data = args.data
        with open(args.runtime) as f:
            runtime = json.load(f)
        self.google_client = (runtime.get("googleClientId", ""), runtime.get("googleClientSecret", ""))
        self.token_secret = secrets.token_bytes(32)
        self.accounts = {}        # id -> account
        self.access = {}          # access token -> (account id, expiry)
        self.refresh = {}         # refresh token -> account id
        self.challenges = {}      # challenge id -> {email, code, purpose, password, expires}
        self.nonces = set()
        self.google_codes = {}    # code -> {email, client, redirect, challenge, nonce}
        self.apple_states = {}    # state -> {challenge, port, link}
        self.apple_codes = {}     # code -> {email, challenge, link}
        self.checkouts = {}       # id -> {account, product, port, state, status, created}
        self.portals = {}         # token -> account id
        # What the service knows outlives a restart, as a real service's database does.
        self.saved = args.state
        if os.path.exists(self.saved):
            with open(self.saved, "rb") as f:
                self.__dict__.update(pickle.load(f))
        self.update = self.build_update(args)

    KEPT = ("token_secret", "accounts", "access", "refresh", "challenges", "nonces", "google_codes",
            "apple_states", "apple_codes", "checkouts", "portals")

    def save(self):
        with open(self.saved + ".new", "wb") as f:
            pickle.dump({name: getattr(self, name) for name in self.KEPT}, f)
        os.replace(self.saved + ".new", self.saved)

    # -- accounts and sessions --

    def find(self, email):
        email = email.strip().lower()
        return next((a for a in self.accounts.values() if a["email"] == email), None)

    def create(self, email, password=None):
        account = {"id": str(uuid.uuid4()), "email": email.strip().lower(), "password": password,
                   "providers": [], "plan": None, "devices": [], "sub": secrets.token_urlsafe(18)}
        self.accounts[account["id"]] = account
        return account

    def session(self, account):
        access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
        self.access[access] = (account["id"], time.time() + 3600)
        self.refresh[refresh] = account["id"]
        return {"access_token": access, "refresh_token": refresh, "expires_in": 3600}

    def bearer(self, headers):
        value = headers.get("Authorization", "")
        token = value[7:] if value.startswith("Bearer ") else ""
        entry = self.access.get(token)
        if entry is None or entry[1] < time.time() or entry[0] not in self.accounts:
            raise Error(401, "signed_out")
        return self.accounts[entry[0]]

    def end_sessions(self, account_id):
        for token in [t for t, (a, _) in self.access.items() if a == account_id]:
            del self.access[token]
        for token in [t for t, a in self.refresh.items() if a == account_id]:
            del self.refresh[token]

    def entitlement(self, account):
        plan = account["plan"]
        if plan is None:
            return {"status": "none", "expires_at": NO_END, "product_id": None, "store": None, "source": None}
        status = "active" if datetime.fromisoformat(plan["expires_at"]) > now() else "expired"
        return {"status": status, "expires_at": plan["expires_at"], "product_id": plan["product_id"],
                "store": "stripe", "source": "store"}

    def account_json(self, account):
        return {"id": account["id"], "email": account["email"], "entitlement": self.entitlement(account),
                "device_limit": DEVICE_LIMIT, "linked_providers": account["providers"]}

    def challenge(self, email, purpose, password=None, send=True):
        challenge_id = str(uuid.uuid4())
        code = f"{secrets.randbelow(1000000):06d}"
        self.challenges[challenge_id] = {"email": email.strip().lower(), "code": code, "purpose": purpose,
                                         "password": password, "expires": time.time() + 600}
        if send:
            with open(self.outbox, "a") as f:
                f.write(f"{iso(now())} to {email.strip().lower()}: your Galvanor {purpose} code is {code}\n")
        return {"challenge_id": challenge_id, "expires_in": 600}

    def redeem_challenge(self, body):
        entry = self.challenges.get(str(body.get("challenge_id", "")))
        if entry is None or str(body.get("code", "")).strip() != entry["code"]:
            raise Error(400, "invalid_code")
        if entry["expires"] < time.time():
            raise Error(400, "expired_code")
        del self.challenges[str(body["challenge_id"])]
        return entry

    # -- Google and Apple --

    def id_token(self, claims):
        header = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
        payload = b64url(json.dumps(claims).encode())
        signature = hmac.new(self.token_secret, f"{header}.{payload}".encode(), hashlib.sha256).digest()
        return f"{header}.{payload}.{b64url(signature)}"

    def google_identity(self, body):
        parts = str(body.get("id_token", "")).split(".")
        nonce = str(body.get("nonce", ""))
        if len(parts) != 3:
            raise Error(400, "google_failed")
        expected = b64url(hmac.new(self.token_secret, f"{parts[0]}.{parts[1]}".encode(), hashlib.sha256).digest())
        if not hmac.compare_digest(expected, parts[2]):
            raise Error(400, "google_failed")
        claims = json.loads(base64.urlsafe_b64decode(parts[1] + "=" * (-len(parts[1]) % 4)))
        if claims.get("aud") != self.google_client[0] or claims.get("exp", 0) < time.time():
            raise Error(400, "google_failed")
        if claims.get("nonce") != nonce or nonce not in self.nonces:
            raise Error(400, "invalid_nonce")
        self.nonces.discard(nonce)
        return claims["email"]

    def federated(self, provider, email):
        account = next((a for a in self.accounts.values() if provider + ":" + email in a.get("identities", [])), None)
        account = account or self.find(email) or self.create(email)
        self.link(account, provider, email)
        return account

    def link(self, account, provider, email):
        identity = provider + ":" + email
        holder = next((a for a in self.accounts.values() if identity in a.get("identities", [])), None)
        if holder is not None and holder is not account:
            raise Error(409, "identity_in_use")
        account.setdefault("identities", [])
        if identity not in account["identities"]:
            account["identities"].append(identity)
        if provider not in account["providers"]:
            account["providers"].append(provider)

    def apple_start(self, body, link):
        state = secrets.token_urlsafe(24)
        port = int(body.get("port", 0))
        if not 0 < port < 65536 or not body.get("challenge"):
            raise Error(400, "invalid_request")
        self.apple_states[state] = {"challenge": body["challenge"], "port": port, "link": link}
        query = urlencode({"client_id": "net.galvanor.vpn.web", "redirect_uri": f"https://{API}/v1/auth/apple/web/callback",
                           "response_type": "code", "response_mode": "form_post", "scope": "email", "state": state})
        return {"authorization_url": "https://appleid.apple.com/auth/authorize?" + query}

    # -- subscription, devices and plans --

    def share_links(self):
        with open(os.path.join(self.data, "locations.txt"), encoding="utf-8") as f:
            return [line.strip() for line in f if line.strip()]

    def paid(self, checkout):
        account = self.accounts[checkout["account"]]
        months = next(p["months"] for p in PLANS if p["product_id"] == checkout["product"])
        account["plan"] = {"product_id": checkout["product"], "expires_at": iso(now() + timedelta(days=30 * months))}
        checkout["status"] = "complete"

    # -- updates --

    def build_update(self, args):
        version = args.update_version
        package = "".join(f"Galvanor VPN {version} stand-in package, line {n}\n" for n in range(120)).encode()
        name = f"galvanor-vpn-{version.replace('.', '-')}"
        digest = hashlib.sha256(package).hexdigest()
        artifacts = {}
        for key, arch in (("deb-amd64", "amd64"), ("deb-arm64", "arm64"), ("rpm-x86_64", "x86_64"),
                          ("rpm-aarch64", "aarch64"), ("tar-x64", "x64"), ("tar-arm64", "arm64")):
            form = {"deb": "deb", "rpm": "rpm", "tar": "tar.gz"}[key.split("-")[0]]
            path = f"linux/{name}_{arch}.{form}"
            artifacts[key] = {"path": path, "sha256": digest, "format": form, "arch": arch,
                              "filename": path.split("/")[1], "size": len(package)}
        manifest = json.dumps({"schema": 1, "linux": {"version": version, "artifacts": artifacts}}, indent=2).encode()
        signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(self.data, "update-signing-key.pem")],
                                   input=manifest, capture_output=True, check=True).stdout
        files = {"/updates/latest.json": (manifest, "application/json"),
                 "/updates/latest.json.sig": (base64.b64encode(signature) + b"\n", "text/plain")}
        for artifact in artifacts.values():
            files["/updates/" + artifact["path"]] = (package, "application/octet-stream")
        return files


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    service: Service = None

    def log_message(self, fmt, *args):
        if os.environ.get("GALVANOR_STUB_LOG"):
            super().log_message(fmt, *args)

    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")

    def do_DELETE(self):
        self.handle_request("DELETE")

    def handle_request(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        url = urlsplit(self.path)
        host = (self.headers.get("Host") or API).split(":")[0].lower()
        if self.headers.get("Content-Type", "").startswith("application/x-www-form-urlencoded"):
            body = {k: v[0] for k, v in parse_qs(raw.decode()).items()}
        else:
            try:
                body = json.loads(raw) if raw else {}
            except ValueError:
                body = {}
        try:
            with self.service.lock:
                reply = (self.google if host == GOOGLE else self.api)(method, url.path, body, parse_qs(url.query))
                if method != "GET" or url.path.startswith("/checkout/"):
                    self.service.save()
        except Error as error:
            reply = (error.status, {"detail": {"code": error.code}})
        except (KeyError, TypeError, ValueError, AttributeError):
            reply = (400, {"detail": {"code": "invalid_request"}})
        status, payload, *extra = reply
        headers = extra[0] if extra else {}
        if isinstance(payload, (dict, list)):
            data, kind = json.dumps(payload).encode(), "application/json"
        elif isinstance(payload, tuple):
            data, kind = payload
        else:
            data, kind = (payload or "").encode(), "text/html; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    # -- Google --

    def google(self, method, path, body, query):
        s = self.service
        if method == "POST" and path == "/consent":
            # What Google's consent page does once the person agrees: a code bound to the client,
            # the redirect, the PKCE challenge and the nonce.
            if body.get("client_id") != s.google_client[0] or body.get("code_challenge_method") != "S256":
                raise Error(400, "invalid_client")
            code = secrets.token_urlsafe(24)
            s.google_codes[code] = {"email": body["email"].strip().lower(), "redirect": body["redirect_uri"],
                                    "challenge": body["code_challenge"], "nonce": body.get("nonce", "")}
            return 200, {"code": code}
        if method == "POST" and path == "/token":
            if (body.get("client_id"), body.get("client_secret")) != s.google_client:
                return 401, {"error": "invalid_client"}
            grant = s.google_codes.pop(body.get("code", ""), None)
            if (grant is None or body.get("grant_type") != "authorization_code"
                    or body.get("redirect_uri") != grant["redirect"]
                    or pkce(body.get("code_verifier", "")) != grant["challenge"]):
                return 400, {"error": "invalid_grant"}
            claims = {"iss": "https://accounts.google.com", "aud": s.google_client[0],
                      "sub": hashlib.sha256(grant["email"].encode()).hexdigest()[:21], "email": grant["email"],
                      "email_verified": True, "nonce": grant["nonce"], "iat": int(time.time()), "exp": int(time.time()) + 600}
            return 200, {"id_token": s.id_token(claims), "access_token": secrets.token_urlsafe(24),
                         "token_type": "Bearer", "expires_in": 600}
        return 404, {"error": "not_found"}

    # -- the account service --

    def api(self, method, path, body, query):
        s = self.service
        route = (method, path)
        if route == ("POST", "/v1/auth/login"):
            account = s.find(body["email"])
            if account is not None and account["password"] is None:
                raise Error(400, "password_not_set")
            if account is None or account["password"] != hashed(body["password"]):
                raise Error(400, "invalid_credentials")
            return 200, s.session(account)
        if route == ("POST", "/v1/auth/register"):
            if s.find(body["email"]) is not None:
                raise Error(409, "account_exists")
            if len(body["password"]) < 8:
                raise Error(400, "invalid_request")
            return 200, s.challenge(body["email"], "verification", hashed(body["password"]))
        if route == ("POST", "/v1/auth/request-code"):
            pending = [c for c in s.challenges.values() if c["email"] == body["email"].strip().lower() and c["purpose"] == "verification"]
            if not pending:
                raise Error(400, "invalid_request")
            return 200, s.challenge(body["email"], "verification", pending[-1]["password"])
        if route == ("POST", "/v1/auth/verify-code"):
            entry = s.redeem_challenge(body)
            if entry["purpose"] != "verification":
                raise Error(400, "invalid_code")
            account = s.find(entry["email"]) or s.create(entry["email"], entry["password"])
            return 200, s.session(account)
        if route == ("POST", "/v1/auth/password-reset/request"):
            account = s.find(body["email"])
            return 200, s.challenge(body["email"], "password reset", send=account is not None and account["password"] is not None)
        if route == ("POST", "/v1/auth/password-reset/complete"):
            entry = s.redeem_challenge(body)
            account = s.find(entry["email"])
            if entry["purpose"] != "password reset" or account is None:
                raise Error(400, "invalid_code")
            if len(body["new_password"]) < 8:
                raise Error(400, "invalid_request")
            account["password"] = hashed(body["new_password"])
            s.end_sessions(account["id"])
            return 200, {}
        if route == ("POST", "/v1/auth/refresh"):
            account_id = s.refresh.pop(body.get("refresh_token", ""), None)
            if account_id is None or account_id not in s.accounts:
                raise Error(401, "signed_out")
            return 200, s.session(s.accounts[account_id])
        if route == ("POST", "/v1/auth/federated-challenge"):
            nonce = secrets.token_urlsafe(24)
            s.nonces.add(nonce)
            return 200, {"nonce": nonce}
        if route == ("POST", "/v1/auth/google"):
            return 200, s.session(s.federated("google", s.google_identity(body)))
        if route == ("POST", "/v1/auth/apple/web/start"):
            return 200, s.apple_start(body, None)
        if route == ("POST", "/v1/auth/apple/web/callback"):
            entry = s.apple_states.pop(body.get("state", ""), None)
            if entry is None:
                raise Error(400, "invalid_state")
            loopback = f"http://127.0.0.1:{entry['port']}/apple?"
            if body.get("error"):
                return 302, "", {"Location": loopback + urlencode({"error": "cancelled"})}
            email = json.loads(body.get("user") or "{}").get("email") or body.get("email", "")
            code = secrets.token_urlsafe(24)
            s.apple_codes[code] = {"email": email.strip().lower(), "challenge": entry["challenge"], "link": entry["link"]}
            return 302, "", {"Location": loopback + urlencode({"code": code})}
        if route == ("POST", "/v1/auth/apple/web/redeem"):
            grant = s.apple_codes.pop(body.get("code", ""), None)
            if grant is None or pkce(body.get("code_verifier", "")) != grant["challenge"]:
                raise Error(400, "invalid_code")
            if grant["link"] is not None:
                account = s.accounts[grant["link"]]
                s.link(account, "apple", grant["email"])
                return 200, s.session(account)
            return 200, s.session(s.federated("apple", grant["email"]))
        if method == "GET" and path.startswith("/sub/"):
            return self.panel(path[5:])
        if method == "GET" and path.startswith("/checkout/"):
            checkout = s.checkouts.get(path[10:])
            if checkout is None:
                return 404, "<p>This checkout does not exist.</p>"
            # The person leaves the page without paying: back to the app, unpaid.
            back = f"http://127.0.0.1:{checkout['port']}/checkout?" + urlencode({"state": checkout["state"]})
            return 302, "", {"Location": back}
        if method == "GET" and path.startswith("/portal/"):
            account = s.accounts.get(s.portals.get(path[8:], ""))
            if account is None:
                return 404, "<p>This link has expired.</p>"
            plan = account["plan"]
            text = f"{plan['product_id']} until {plan['expires_at']}" if plan else "no subscription"
            return 200, f"<h1>Galvanor VPN billing</h1><p>{account['email']}: {text}</p>"
        if route == ("POST", "/stand-in/pay"):
            # Only a test's own call pays: the newest open checkout of that account.
            account = s.find(body["email"])
            open_ones = [c for c in s.checkouts.values() if account and c["account"] == account["id"] and c["status"] == "open"]
            if not open_ones:
                raise Error(404, "no_checkout")
            s.paid(open_ones[-1])
            return 200, {"checkout_id": next(k for k, v in s.checkouts.items() if v is open_ones[-1])}
        if method == "GET" and path in ("/legal/privacy", "/legal/terms", "/support"):
            return 200, f"<h1>Galvanor VPN</h1><p>{path[1:]}</p>"
        if method == "GET" and path in s.update:
            return 200, s.update[path]
        if route == ("GET", "/v1/traffic-groups/version"):
            with open(os.path.join(s.data, "traffic-groups.json"), encoding="utf-8") as f:
                return 200, {"revision": json.load(f)["revision"]}
        if route == ("GET", "/v1/traffic-groups"):
            with open(os.path.join(s.data, "traffic-groups.json"), "rb") as f:
                return 200, (f.read(), "application/json")
        return self.signed_in(method, path, body, s.bearer(self.headers))

    def signed_in(self, method, path, body, account):
        s = self.service
        route = (method, path)
        if route == ("POST", "/v1/auth/logout"):
            s.refresh.pop(body.get("refresh_token", ""), None)
            s.access.pop(self.headers["Authorization"][7:], None)
            return 200, {}
        if route == ("POST", "/v1/auth/password-change"):
            if account["password"] is None:
                raise Error(400, "password_not_set")
            if account["password"] != hashed(body["current_password"]):
                raise Error(400, "invalid_credentials")
            if len(body["new_password"]) < 8:
                raise Error(400, "invalid_request")
            account["password"] = hashed(body["new_password"])
            return 200, {}
        if route == ("POST", "/v1/auth/link/google"):
            s.link(account, "google", s.google_identity(body))
            return 200, s.account_json(account)
        if route == ("POST", "/v1/auth/apple/web/link/start"):
            return 200, s.apple_start(body, account["id"])
        if route == ("GET", "/v1/me"):
            return 200, s.account_json(account)
        if route == ("DELETE", "/v1/me"):
            s.end_sessions(account["id"])
            del s.accounts[account["id"]]
            return 200, {}
        if route == ("GET", "/v1/devices"):
            return 200, {"devices": [{k: d[k] for k in ("id", "name", "platform", "created_at")} for d in account["devices"]]}
        if route == ("POST", "/v1/devices"):
            device = next((d for d in account["devices"] if d["installation_id"] == body["installation_id"]), None)
            if device is None:
                if len(account["devices"]) >= DEVICE_LIMIT:
                    raise Error(409, "device_limit")
                device = {"id": str(uuid.uuid4()), "name": body.get("device_name"), "platform": body.get("platform"),
                          "created_at": iso(now()), "installation_id": body["installation_id"]}
                account["devices"].append(device)
            return 200, {k: device[k] for k in ("id", "name", "platform", "created_at")}
        if method == "DELETE" and path.startswith("/v1/devices/"):
            before = len(account["devices"])
            account["devices"] = [d for d in account["devices"] if d["id"] != path[12:]]
            if len(account["devices"]) == before:
                raise Error(404, "not_found")
            return 200, {}
        if route == ("GET", "/v1/subscription"):
            return 200, {"url": f"https://{API}/sub/{account['sub']}", "refresh_seconds": 3600}
        if route == ("GET", "/v1/purchases/stripe/plans"):
            return 200, {"plans": PLANS, "trial_days": 7}
        if route == ("POST", "/v1/purchases/stripe/checkout"):
            if s.entitlement(account)["status"] == "active":
                raise Error(409, "plan_active")
            if body.get("product_id") not in [p["product_id"] for p in PLANS]:
                raise Error(400, "plan_unavailable")
            checkout_id = "cs_" + secrets.token_hex(12)
            s.checkouts[checkout_id] = {"account": account["id"], "product": body["product_id"], "port": int(body["port"]),
                                        "state": str(body["state"]), "status": "open", "created": time.time()}
            return 200, {"url": f"https://{API}/checkout/{checkout_id}", "checkout_id": checkout_id}
        if method == "GET" and path.startswith("/v1/purchases/stripe/checkout/"):
            checkout = s.checkouts.get(path.rsplit("/", 1)[1])
            if checkout is None or checkout["account"] != account["id"]:
                raise Error(404, "not_found")
            if checkout["status"] == "open" and time.time() - checkout["created"] > 1800:
                checkout["status"] = "expired"
            return 200, {"status": checkout["status"], "account": s.account_json(account)}
        if route == ("POST", "/v1/purchases/stripe/portal"):
            token = secrets.token_urlsafe(18)
            s.portals[token] = account["id"]
            return 200, {"url": f"https://{API}/portal/{token}"}
        if route == ("POST", "/v1/purchases/stripe/sync"):
            return 200, s.account_json(account)
        raise Error(404, "not_found")

    def panel(self, token):
        s = self.service
        account = next((a for a in s.accounts.values() if a["sub"] == token), None)
        if account is None:
            return 404, ""
        hwid = self.headers.get("X-HWID")
        if not hwid:
            return 404, "", {"X-Hwid-Not-Supported": "true"}
        if all(d["installation_id"] != hwid for d in account["devices"]) and len(account["devices"]) >= DEVICE_LIMIT:
            return 404, "", {"X-Hwid-Max-Devices-Reached": "true"}
        plan = account["plan"]
        expire = int(datetime.fromisoformat(plan["expires_at"]).timestamp()) if plan else 0
        content = base64.b64encode("\n".join(s.share_links()).encode())
        return 200, (content, "text/plain"), {
            "Subscription-Userinfo": f"upload=0; download=0; total=0; expire={expire}",
            "Profile-Update-Interval": "12"}


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    here = os.path.dirname(os.path.abspath(__file__))
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--outbox", required=True)
    parser.add_argument("--state", required=True, help="file that keeps accounts and sessions across restarts")
    parser.add_argument("--runtime", default=os.path.join(here, "..", "src", "runtime.json"))
    parser.add_argument("--data", default=os.path.join(here, "data"))
    parser.add_argument("--update-version", default="1.1.0")
    parser.add_argument("--address", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()
    Handler.service = Service(args)
    server = ThreadingHTTPServer((args.address, args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
