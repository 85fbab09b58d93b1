"""Stand-in for Dropbox sign-in (OAuth 2 code flow with PKCE) and the Dropbox API v2 calls that
DrivSync makes (DropboxOAuthService, DropboxStorageProvider).

  www.dropbox.com          GET  /oauth2/authorize             signs the one stand-in account in at
                                                               once: 302 to redirect_uri?code=...
  api.dropboxapi.com       POST /oauth2/token                 authorization_code grant (the PKCE
                                                               verifier is checked against the
                                                               challenge) and refresh_token grant
                           POST /2/users/get_current_account
  content.dropboxapi.com   POST /2/files/upload               Dropbox-API-Arg {path, mode add |
                                                               overwrite, autorename}

Files are kept under <state>/store/dropbox (paths compared without case, as Dropbox does); ids,
revisions, codes and tokens in <state>/dropbox.json.
"""
import base64, hashlib, json, os, secrets, threading, time
from datetime import datetime, timezone
from urllib.parse import urlencode, urlsplit, urlunsplit, parse_qsl

import server
from server import route

ROOT = os.path.join(server.STATE, "store", "dropbox")
DB_FILE = os.path.join(server.STATE, "dropbox.json")
ACCOUNT = {"account_id": "dbid:AAStand-inAccount", "email": "user@example.com", "email_verified": True,
           "disabled": False, "country": "US", "locale": "en", "is_paired": False,
           "account_type": {".tag": "basic"},
           "name": {"given_name": "Stand-in", "surname": "User", "familiar_name": "Stand-in",
                    "display_name": "Stand-in User", "abbreviated_name": "SU"}}
TOKEN_SECONDS = 14400
LOCK = threading.RLock()
db = {"files": {}, "codes": {}, "access": {}, "refresh": {}}
if os.path.exists(DB_FILE):
    with open(DB_FILE) as f:
        db.update(json.load(f))
os.makedirs(ROOT, exist_ok=True)


def save():
    with open(DB_FILE + ".tmp", "w") as f:
        json.dump(db, f)
    os.replace(DB_FILE + ".tmp", DB_FILE)


def stamp(t=None):
    return datetime.fromtimestamp(t or time.time(), timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


# ---------------------------------------------------------------- sign-in

@route(r"www\.dropbox\.com", "GET", r"/oauth2/authorize")
def authorize(req, m):
    q = req.query()
    if q.get("response_type") != "code" or not q.get("client_id") or not q.get("redirect_uri"):
        return req.send(400, "Invalid request: response_type, client_id and redirect_uri are required.", "text/plain")
    if q.get("code_challenge") and q.get("code_challenge_method", "plain") not in ("S256", "plain"):
        return req.send(400, "Invalid code_challenge_method.", "text/plain")
    code = secrets.token_urlsafe(32)
    with LOCK:
        db["codes"][code] = {"client_id": q["client_id"], "redirect_uri": q["redirect_uri"],
                             "challenge": q.get("code_challenge"), "method": q.get("code_challenge_method", "plain"),
                             "offline": q.get("token_access_type") == "offline", "at": time.time()}
        save()
    back = {"code": code}
    if "state" in q:
        back["state"] = q["state"]
    parts = urlsplit(q["redirect_uri"])
    query = (parts.query + "&" if parts.query else "") + urlencode(back)
    req.send(302, b"", "text/html", {"Location": urlunsplit(parts._replace(query=query))})


def access_token(client_id):
    token = "sl." + secrets.token_urlsafe(40)
    db["access"][token] = {"client_id": client_id, "expires": time.time() + TOKEN_SECONDS}
    return {"access_token": token, "token_type": "bearer", "expires_in": TOKEN_SECONDS}


@route(r"api\.dropboxapi\.com", "POST", r"/oauth2/token")
def token(req, m):
    form = dict(parse_qsl(req.body().decode()))
    bad = lambda e, d: req.send(400, {"error": e, "error_description": d})
    with LOCK:
        if form.get("grant_type") == "authorization_code":
            c = db["codes"].pop(form.get("code", ""), None)
            save()
            if not c or c["client_id"] != form.get("client_id") or time.time() - c["at"] > 600:
                return bad("invalid_grant", "code doesn't exist or has expired")
            if c["redirect_uri"] != form.get("redirect_uri"):
                return bad("invalid_grant", "redirect_uri mismatch")
            verifier = form.get("code_verifier", "")
            if not c["challenge"]:
                return bad("invalid_request", "No client secret or code verifier for this code")
            made = b64url(hashlib.sha256(verifier.encode()).digest()) if c["method"] == "S256" else verifier
            if made != c["challenge"]:
                return bad("invalid_grant", "invalid code verifier")
            answer = access_token(c["client_id"])
            answer.update({"scope": "files.content.write account_info.read", "uid": "1001",
                           "account_id": ACCOUNT["account_id"]})
            if c["offline"]:
                refresh = secrets.token_urlsafe(40)
                db["refresh"][refresh] = {"client_id": c["client_id"]}
                answer["refresh_token"] = refresh
        elif form.get("grant_type") == "refresh_token":
            r = db["refresh"].get(form.get("refresh_token", ""))
            if not r or r["client_id"] != form.get("client_id"):
                return bad("invalid_grant", "refresh token is invalid or revoked")
            answer = access_token(r["client_id"])
        else:
            return bad("unsupported_grant_type", "grant_type is not supported")
        save()
    req.send(200, answer)


def authorized(req):
    auth = req.headers.get("Authorization") or ""
    a = db["access"].get(auth[7:]) if auth.startswith("Bearer ") else None
    req.body()
    if a and a["expires"] > time.time():
        return True
    tag = "expired_access_token" if a else "invalid_access_token"
    req.send(401, {"error_summary": tag + "/", "error": {".tag": tag}})
    return False


@route(r"api\.dropboxapi\.com", "POST", r"/2/users/get_current_account")
def current_account(req, m):
    if authorized(req):
        req.send(200, ACCOUNT)


# ---------------------------------------------------------------- files

def content_hash(data):
    blocks = b"".join(hashlib.sha256(data[i:i + 4194304]).digest() for i in range(0, len(data), 4194304))
    return hashlib.sha256(blocks).hexdigest()


def disk_path(path):
    """The file's place under ROOT; an existing entry whose name differs only in case is reused."""
    here = ROOT
    for name in path.strip("/").split("/"):
        same = [e for e in os.listdir(here) if e.lower() == name.lower()] if os.path.isdir(here) else []
        here = os.path.join(here, same[0] if same else name)
    return here


def conflict(req, kind):
    req.send(409, {"error_summary": "path/conflict/%s/.." % kind,
                   "error": {".tag": "path", "reason": {".tag": "conflict", "conflict": {".tag": kind}}}})


@route(r"content\.dropboxapi\.com", "POST", r"/2/files/upload")
def upload(req, m):
    if not authorized(req):
        return
    try:
        arg = json.loads(req.headers.get("Dropbox-API-Arg") or "")
        path = arg["path"]
    except (ValueError, KeyError, TypeError):
        return req.send(400, "Error in call to API function \"files/upload\": missing or bad Dropbox-API-Arg", "text/plain")
    mode = arg.get("mode", "add")
    mode = mode.get(".tag") if isinstance(mode, dict) else mode
    if not path.startswith("/") or path.endswith("/") or mode not in ("add", "overwrite"):
        return req.send(400, "Error in call to API function \"files/upload\": bad path or mode", "text/plain")
    data = req.body()
    with LOCK:
        target = disk_path(path)
        if os.path.isdir(target):
            return conflict(req, "folder")
        known = db["files"].get(path.lower())
        if os.path.exists(target) and mode == "add":
            if known and known["content_hash"] == content_hash(data):
                return req.send(200, known["meta"])
            if not arg.get("autorename"):
                return conflict(req, "file")
            stem, ext = os.path.splitext(path)
            n = 1
            while os.path.exists(disk_path("%s (%d)%s" % (stem, n, ext))):
                n += 1
            path = "%s (%d)%s" % (stem, n, ext)
            target, known = disk_path(path), None
        parent = os.path.dirname(target)
        walk = parent
        while walk != ROOT:
            if os.path.isfile(walk):
                return conflict(req, "folder")
            walk = os.path.dirname(walk)
        os.makedirs(parent, exist_ok=True)
        with open(target, "wb") as out:
            out.write(data)
        display = "/" + os.path.relpath(target, ROOT)
        meta = {"name": os.path.basename(target), "id": known["meta"]["id"] if known else "id:" + secrets.token_urlsafe(16),
                "client_modified": arg.get("client_modified") or stamp(), "server_modified": stamp(),
                "rev": secrets.token_hex(8), "size": len(data), "path_lower": display.lower(),
                "path_display": display, "is_downloadable": True, "content_hash": content_hash(data)}
        db["files"][display.lower()] = {"content_hash": meta["content_hash"], "meta": meta}
        save()
    req.send(200, meta)
