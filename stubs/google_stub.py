"""Stand-in for Google sign-in (OAuth 2.0 for installed apps) and the Google Drive v3 API, as
DrivSync calls them through the Google.Apis.Auth / Google.Apis.Drive.v3 client libraries.

  accounts.google.com  GET /o/oauth2/v2/auth      signs the one stand-in user in at once: 302 to the
                                                  redirect_uri with ?code=...
  oauth2.googleapis.com POST /token               authorization_code and refresh_token grants
  www.googleapis.com   /drive/v3/about            the signed-in user
                       /drive/v3/files[/{id}]     create (folders, metadata), list (q), get, update
                                                  (metadata, addParents/removeParents), delete
                       /upload/drive/v3/files[/{id}]?uploadType=resumable  create / update with
                                                  media: a session URL in Location, then PUT bytes

My Drive is kept as real folders and files under <state>/store/google (a name taken twice in one
folder is stored as "name (id)"); ids, parents, codes and tokens in <state>/google.json.
"""
import gzip, hashlib, json, os, re, secrets, shutil, threading, time
from datetime import datetime, timezone
from urllib.parse import urlencode, urlsplit, urlunsplit, parse_qsl

import server
from server import route

DRIVE = os.path.join(server.STATE, "store", "google")
DB_FILE = os.path.join(server.STATE, "google.json")
FOLDER = "application/vnd.google-apps.folder"
USER = {"kind": "drive#user", "displayName": "Stand-in User", "emailAddress": "user@example.com",
        "permissionId": "0001", "me": True}
LOCK = threading.RLock()
db = {"files": {}, "codes": {}, "access": {}, "refresh": {}, "uploads": {}}
if os.path.exists(DB_FILE):
    with open(DB_FILE) as f:
        db.update(json.load(f))
db["files"].setdefault("root", {"id": "root", "name": "My Drive", "mimeType": FOLDER, "parents": [],
                                "trashed": False, "createdTime": "", "modifiedTime": "", "disk": ""})
os.makedirs(DRIVE, exist_ok=True)


def save():
    with open(DB_FILE + ".tmp", "w") as f:
        json.dump(db, f)
    os.replace(DB_FILE + ".tmp", DB_FILE)


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def new_id():
    return "1" + secrets.token_urlsafe(24).replace("-", "x").replace("_", "y")


def error(req, status, reason, message):
    req.body()
    req.send(status, {"error": {"code": status, "message": message,
                                "errors": [{"domain": "global", "reason": reason, "message": message}]}})


# ---------------------------------------------------------------- sign-in

@route(r"accounts\.google\.com", "GET", r"/o/oauth2/v2/auth")
def authorize(req, m):
    q = req.query()
    if q.get("response_type") != "code" or not q.get("client_id") or not q.get("redirect_uri"):
        return req.send(400, "Error 400: invalid_request", "text/plain")
    code = "4/" + secrets.token_urlsafe(32)
    with LOCK:
        db["codes"][code] = {"client_id": q["client_id"], "redirect_uri": q["redirect_uri"],
                             "scope": q.get("scope", ""), "at": time.time()}
        save()
    back = {"code": code, "scope": q.get("scope", "")}
    if "state" in q:
        back["state"] = q["state"]
    parts = urlsplit(q["redirect_uri"])
    query = (parts.query + "&" if parts.query else "") + urlencode(back)
    req.send(302, b"", "text/html", {"Location": urlunsplit(parts._replace(query=query))})


def grant(client_id, scope):
    access = "ya29." + secrets.token_urlsafe(32)
    db["access"][access] = {"client_id": client_id, "expires": time.time() + 3600}
    return {"access_token": access, "expires_in": 3599, "scope": scope, "token_type": "Bearer"}


@route(r"oauth2\.googleapis\.com", "POST", r"/token")
def token(req, m):
    form = dict(parse_qsl(req.body().decode()))
    bad = lambda e, d: req.send(400, {"error": e, "error_description": d})
    if not form.get("client_id") or not form.get("client_secret"):
        return bad("invalid_client", "The OAuth client was not found.")
    with LOCK:
        if form.get("grant_type") == "authorization_code":
            c = db["codes"].pop(form.get("code", ""), None)
            save()
            if not c or c["client_id"] != form["client_id"] or time.time() - c["at"] > 600:
                return bad("invalid_grant", "Malformed auth code.")
            if c["redirect_uri"] != form.get("redirect_uri"):
                return bad("redirect_uri_mismatch", "Bad Request")
            answer = grant(form["client_id"], c["scope"])
            refresh = "1//" + secrets.token_urlsafe(32)
            db["refresh"][refresh] = {"client_id": form["client_id"], "scope": c["scope"]}
            answer["refresh_token"] = refresh
        elif form.get("grant_type") == "refresh_token":
            r = db["refresh"].get(form.get("refresh_token", ""))
            if not r or r["client_id"] != form["client_id"]:
                return bad("invalid_grant", "Token has been expired or revoked.")
            answer = grant(form["client_id"], r["scope"])
        else:
            return bad("unsupported_grant_type", "Invalid grant_type: " + form.get("grant_type", ""))
        save()
    req.send(200, answer)


def authorized(req):
    auth = req.headers.get("Authorization") or ""
    a = db["access"].get(auth[7:]) if auth.startswith("Bearer ") else None
    if a and a["expires"] > time.time():
        return True
    error(req, 401, "authError", "Request had invalid authentication credentials.")
    return False


# ---------------------------------------------------------------- files on disk

def folder_dir(fid):
    f = db["files"].get(fid)
    return os.path.join(DRIVE, f["disk"]) if f else DRIVE


def place(f):
    """Moves the file's content (or folder) to the path its first parent and name give."""
    parent = (f.get("parents") or ["root"])[0]
    want = os.path.relpath(os.path.join(folder_dir(parent), f["name"]), DRIVE)
    if want != f.get("disk") and os.path.exists(os.path.join(DRIVE, want)):
        stem, ext = os.path.splitext(f["name"])
        want = os.path.relpath(os.path.join(folder_dir(parent), "%s (%s)%s" % (stem, f["id"], ext)), DRIVE)
    old = f.get("disk")
    if old and old != want and os.path.exists(os.path.join(DRIVE, old)):
        os.makedirs(os.path.dirname(os.path.join(DRIVE, want)), exist_ok=True)
        os.replace(os.path.join(DRIVE, old), os.path.join(DRIVE, want))
        for other in db["files"].values():  # a moved folder carries its contents along
            if other.get("disk", "").startswith(old + os.sep):
                other["disk"] = want + other["disk"][len(old):]
    elif f["mimeType"] == FOLDER:
        os.makedirs(os.path.join(DRIVE, want), exist_ok=True)
    f["disk"] = want


def write_content(f, data):
    path = os.path.join(DRIVE, f["disk"])
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as out:
        out.write(data)
    f["size"] = str(len(data))
    f["md5Checksum"] = hashlib.md5(data).hexdigest()
    f["modifiedTime"] = now()


def resource(f):
    r = {k: v for k, v in f.items() if k != "disk"}
    r["kind"] = "drive#file"
    if f["mimeType"] != FOLDER:
        r["webContentLink"] = "https://drive.google.com/uc?id=%s&export=download" % f["id"]
    r["webViewLink"] = "https://drive.google.com/file/d/%s/view" % f["id"]
    return r


def apply_metadata(f, meta, q):
    if "name" in meta:
        f["name"] = meta["name"]
    if meta.get("mimeType"):
        f["mimeType"] = meta["mimeType"]
    parents = list(f.get("parents") or [])
    for p in filter(None, q.get("removeParents", "").split(",")):
        if p in parents:
            parents.remove(p)
    for p in filter(None, q.get("addParents", "").split(",")):
        if p not in db["files"] or db["files"][p]["mimeType"] != FOLDER:
            return "File not found: %s." % p
        if p not in parents:
            parents.append(p)
    f["parents"] = parents
    f["modifiedTime"] = now()


def create(meta):
    for p in meta.get("parents") or []:
        if p not in db["files"]:
            return None, "File not found: %s." % p
    f = {"id": new_id(), "name": meta.get("name") or "Untitled",
         "mimeType": meta.get("mimeType") or "application/octet-stream",
         "parents": list(meta.get("parents") or ["root"]), "trashed": False,
         "createdTime": now(), "modifiedTime": now(), "disk": ""}
    db["files"][f["id"]] = f
    place(f)
    return f, None


def content(req):
    """The request body; the client libraries send it gzip-compressed."""
    raw = req.body()
    return gzip.decompress(raw) if raw and req.headers.get("Content-Encoding") == "gzip" else raw


def json_body(req):
    raw = content(req)
    return json.loads(raw) if raw.strip() else {}


# ---------------------------------------------------------------- Drive v3

@route(r"www\.googleapis\.com", "GET", r"/drive/v3/about")
def about(req, m):
    if authorized(req):
        req.send(200, {"kind": "drive#about", "user": USER})


CLAUSE = re.compile(r"""\s*(?:(name|mimeType)\s*(=|!=)\s*'((?:[^'\\]|\\.)*)'"""
                    r"""|'((?:[^'\\]|\\.)*)'\s+in\s+parents|trashed\s*=\s*(true|false))\s*(?:and\b|$)""")


def parse_q(q):
    tests, pos = [], 0
    unescape = lambda s: re.sub(r"\\(.)", r"\1", s)
    while pos < len(q):
        c = CLAUSE.match(q, pos)
        if not c:
            return None
        field, op, value, parent, trashed = c.groups()
        if field:
            v = unescape(value)
            tests.append(lambda f, k=field, v=v, eq=(op == "="): (f.get(k) == v) == eq)
        elif parent is not None:
            tests.append(lambda f, p=unescape(parent): p in (f.get("parents") or []))
        else:
            tests.append(lambda f, t=(trashed == "true"): f.get("trashed", False) == t)
        pos = c.end()
    return tests


@route(r"www\.googleapis\.com", "GET", r"/drive/v3/files")
def list_files(req, m):
    if not authorized(req):
        return
    tests = parse_q(req.query().get("q", "trashed = false"))
    if tests is None:
        return error(req, 400, "invalid", "Invalid Value")
    with LOCK:
        files = [resource(f) for fid, f in db["files"].items() if fid != "root" and all(t(f) for t in tests)]
    req.send(200, {"kind": "drive#fileList", "incompleteSearch": False, "files": files})


@route(r"www\.googleapis\.com", "POST", r"/drive/v3/files")
def create_file(req, m):
    if not authorized(req):
        return
    with LOCK:
        f, err = create(json_body(req))
        if err:
            return error(req, 404, "notFound", err)
        save()
        req.send(200, resource(f))


@route(r"www\.googleapis\.com", "GET", r"/drive/v3/files/([^/]+)")
def get_file(req, m):
    if not authorized(req):
        return
    f = db["files"].get(m.group(1))
    if not f:
        return error(req, 404, "notFound", "File not found: %s." % m.group(1))
    if req.query().get("alt") == "media":
        with open(os.path.join(DRIVE, f["disk"]), "rb") as data:
            return req.send(200, data.read(), "application/octet-stream")
    req.send(200, resource(f))


@route(r"www\.googleapis\.com", "PATCH", r"/drive/v3/files/([^/]+)")
def update_file(req, m):
    if not authorized(req):
        return
    with LOCK:
        f = db["files"].get(m.group(1))
        if not f:
            return error(req, 404, "notFound", "File not found: %s." % m.group(1))
        err = apply_metadata(f, json_body(req), req.query())
        if err:
            return error(req, 404, "notFound", err)
        place(f)
        save()
        req.send(200, resource(f))


@route(r"www\.googleapis\.com", "DELETE", r"/drive/v3/files/([^/]+)")
def delete_file(req, m):
    if not authorized(req):
        return
    with LOCK:
        f = db["files"].get(m.group(1))
        if not f or f["id"] == "root":
            return error(req, 404, "notFound", "File not found: %s." % m.group(1))
        gone = [f["id"]]
        for fid in gone:  # a folder takes its contents with it
            gone += [c["id"] for c in db["files"].values() if fid in (c.get("parents") or []) and c["id"] not in gone]
        path = os.path.join(DRIVE, f["disk"])
        shutil.rmtree(path) if os.path.isdir(path) else os.path.exists(path) and os.remove(path)
        for fid in gone:
            db["files"].pop(fid, None)
        save()
    req.body()
    req.send(204, b"", "text/plain")


# ---------------------------------------------------------------- resumable uploads

def start_upload(req, file_id):
    if not authorized(req):
        return
    q = req.query()
    if q.get("uploadType") != "resumable":
        return error(req, 400, "badRequest", "Unsupported uploadType: %s" % q.get("uploadType"))
    if file_id and file_id not in db["files"]:
        return error(req, 404, "notFound", "File not found: %s." % file_id)
    upload_id = secrets.token_urlsafe(24)
    with LOCK:
        db["uploads"][upload_id] = {"file": file_id, "meta": json_body(req), "query": q, "received": 0}
        save()
    location = "https://www.googleapis.com/upload/drive/v3/files%s?uploadType=resumable&upload_id=%s" % (
        "/" + file_id if file_id else "", upload_id)
    req.send(200, b"", "text/plain", {"Location": location, "X-GUploader-UploadID": upload_id})


def put_upload(req, m):
    upload_id = req.query().get("upload_id", "")
    data = content(req)
    with LOCK:
        u = db["uploads"].get(upload_id)
        if not u:
            return error(req, 404, "notFound", "No such upload session.")
        part = os.path.join(server.STATE, "google-upload-" + upload_id)
        rng = re.match(r"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)", req.headers.get("Content-Range") or "")
        total = int(rng.group(3)) if rng and rng.group(3) != "*" else None
        if data:
            with open(part, "ab") as out:
                out.write(data)
            u["received"] += len(data)
        if total is None or u["received"] < total:
            save()
            headers = {"Range": "bytes=0-%d" % (u["received"] - 1)} if u["received"] else {}
            return req.send(308, b"", "text/plain", headers)
        data = open(part, "rb").read() if os.path.exists(part) else b""
        if os.path.exists(part):
            os.remove(part)
        del db["uploads"][upload_id]
        if u["file"]:
            f = db["files"].get(u["file"])
            if not f:
                return error(req, 404, "notFound", "File not found: %s." % u["file"])
            err = apply_metadata(f, u["meta"], u["query"])
            if err:
                return error(req, 404, "notFound", err)
        else:
            f, err = create(u["meta"])
            if err:
                return error(req, 404, "notFound", err)
        place(f)
        write_content(f, data)
        save()
        req.send(200, resource(f))


route(r"www\.googleapis\.com", "POST", r"/upload/drive/v3/files")(lambda req, m: start_upload(req, None))
route(r"www\.googleapis\.com", "PATCH", r"/upload/drive/v3/files/([^/]+)")(lambda req, m: start_upload(req, m.group(1)))
route(r"www\.googleapis\.com", "PUT", r"/upload/drive/v3/files(?:/[^/]+)?")(put_upload)
