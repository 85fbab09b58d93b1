"""One small HTTP(S) server standing in for the outside services that DrivSync calls (see README).

  https://127.0.0.1:443 (TLS with the local CA of start.sh; the Google and Dropbox host names are
  mapped to 127.0.0.1): the routes of the modules in ROUTE_MODULES (Google Drive and sign-in,
  Dropbox), chosen by Host header and path.
  http://127.0.0.1:8089: the licence server, which refuses every call, and the SMS gateway
  (POST /sms), which records each message in <state>/sms.log.

Usage: server.py <state folder>. Files kept by the modules live under <state>/store.
"""
import importlib, json, os, re, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

STATE = sys.argv[1] if len(sys.argv) > 1 else "/tmp/drivsync-stubs"
ROUTE_MODULES = ["google_stub", "dropbox_stub"]
ROUTES = []  # (host regex, method, path regex, handler(req, match) -> None)


def route(host, method, path):
    def add(fn):
        ROUTES.append((re.compile(host), method, re.compile(path + "$"), fn))
        return fn
    return add


class Request(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def body(self):
        if not hasattr(self, "_body"):
            n = int(self.headers.get("Content-Length") or 0)
            self._body = self.rfile.read(n) if n else b""
            while "chunked" in self.headers.get("Transfer-Encoding", "").lower():
                size = int(self.rfile.readline().split(b";")[0], 16)
                self._body += self.rfile.read(size)
                self.rfile.readline()  # the CRLF after the chunk; after the last (size 0) no trailers are sent
                if not size:
                    break
        return self._body

    def query(self):
        return {k: v[0] for k, v in parse_qs(urlsplit(self.path).query, keep_blank_values=True).items()}

    def send(self, status, data=b"", content_type="application/json", headers=None):
        if not isinstance(data, bytes):
            data = (data if isinstance(data, str) else json.dumps(data)).encode()
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        self.__dict__.pop("_body", None)  # one handler serves every request of a kept-alive connection
        host = (self.headers.get("Host") or "").split(":")[0]
        path = urlsplit(self.path).path
        for host_re, method, path_re, fn in ROUTES:
            m = path_re.match(path)
            if m and method == self.command and host_re.fullmatch(host):
                return fn(self, m)
        self.body()
        self.send(404, {"error": "no route", "host": host, "path": path})

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = handle_any

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (self.headers.get("Host", ""), fmt % args))


@route(r"127\.0\.0\.1|localhost", "POST", r"/sms")
def sms(req, m):
    body = req.body().decode("utf-8", "replace")
    line = json.dumps({"query": req.query(), "body": body}, ensure_ascii=False)
    with open(os.path.join(STATE, "sms.log"), "a", encoding="utf-8") as f:
        f.write(line + "\n")
    print("SMS " + line, flush=True)
    req.send(200, {"success": True, "message": "queued"})


@route(r"127\.0\.0\.1|localhost", "GET", r"/sms")
def sms_get(req, m):
    return sms(req, m)


for method in ("GET", "POST", "PUT", "DELETE"):
    @route(r"127\.0\.0\.1|localhost", method, r"/api/.*")
    def licence(req, m):
        req.body()
        req.send(403, {"success": False, "message": "Licence server stand-in: this installation is not licensed."})


def serve(port, tls):
    httpd = ThreadingHTTPServer(("127.0.0.1", port), Request)
    if tls:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
        httpd.socket = ctx.wrap_socket(httpd.socket, server_side=True)
    httpd.serve_forever()


if __name__ == "__main__":
    sys.modules.setdefault("server", sys.modules[__name__])
    os.makedirs(os.path.join(STATE, "store"), exist_ok=True)
    sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
    for name in ROUTE_MODULES:
        try:
            importlib.import_module(name)
        except ModuleNotFoundError as e:
            if e.name != name:
                raise
    threading.Thread(target=serve, args=(8089, False), daemon=True).start()
    serve(443, True)
