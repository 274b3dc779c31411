#!/usr/bin/env python3
"""Stand-in for the Google Drive v2 API server (python3 standard library only).

Serves what the Drive client stand-in (DriveService.cs) sends, on 127.0.0.1:
  drive/v2/about, files (list with a q query, get, insert, update, trash, delete),
  files/ID/parents, files/ID/properties, and the media uploads of Google.Apis' resumable
  protocol on upload/drive/v2/files. Files' content and metadata are kept in a folder, one
  ID.json and one ID.bin per file.
Links it hands out: downloadUrl (download/ID, byte ranges served), exportLinks of Google
documents (export/ID?mimeType=text/plain), thumbnailLink of images (thumbnail/ID: a PNG is
scaled down to at most 220 pixels, other images are handed out as they are), alternateLink.
An insert with ocr=true runs Debian's tesseract on the image and stores its text as a Google
document; convert=true stores uploaded plain text or HTML as a Google document.
API calls need an "Authorization: Bearer" header, the links do not.
Usage: drive_server.py PORT FOLDER [USER_NAME]
"""
import datetime
import gzip
import html.parser
import json
import os
import re
import struct
import subprocess
import sys
import tempfile
import threading
import urllib.parse
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FOLDER = "application/vnd.google-apps.folder"
DOCUMENT = "application/vnd.google-apps.document"
GOOGLE_TYPES = "application/vnd.google-apps."
OCR_TYPES = ("image/png", "image/jpeg", "image/gif", "application/pdf")
PAGE_SIZE = 100

lock = threading.RLock()
sessions = {}


def now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def rfc3339(text):
    """Normalises a date the client sent (7 fraction digits, any offset) to UTC."""
    m = re.match(r"(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(\.\d+)?(Z|[+-]\d\d:\d\d)?$", text or "")
    if not m:
        raise ApiError(400, "Invalid date: %s" % text)
    frac = (m.group(2) or ".0")[1:7].ljust(6, "0")
    zone = m.group(3) or "Z"
    stamp = datetime.datetime.fromisoformat(m.group(1) + "." + frac + ("+00:00" if zone == "Z" else zone))
    return stamp.astimezone(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


class ApiError(Exception):
    def __init__(self, code, message):
        Exception.__init__(self, message)
        self.code = code
        self.message = message


class Store:
    """The files: DIR/ID.json holds the metadata, DIR/ID.bin the content."""

    def __init__(self, folder, user):
        self.folder = folder
        self.user = user
        os.makedirs(folder, exist_ok=True)
        state = os.path.join(folder, "about.json")
        if not os.path.exists(state):
            root = self.new_id()
            self.save({"id": root, "title": "My Drive", "mimeType": FOLDER, "parents": [],
                       "createdDate": now(), "modifiedDate": now(), "trashed": False})
            with open(state, "w") as f:
                json.dump({"rootFolderId": root}, f)
        with open(state) as f:
            self.root = json.load(f)["rootFolderId"]

    @staticmethod
    def new_id():
        return "0B" + uuid.uuid4().hex[:26]

    def path(self, file_id, ext):
        if not re.match(r"^[A-Za-z0-9_-]+$", file_id):
            raise ApiError(404, "File not found: %s" % file_id)
        return os.path.join(self.folder, file_id + ext)

    def resolve(self, file_id):
        return self.root if file_id == "root" else file_id

    def load(self, file_id):
        try:
            with open(self.path(self.resolve(file_id), ".json")) as f:
                return json.load(f)
        except FileNotFoundError:
            raise ApiError(404, "File not found: %s" % file_id)

    def save(self, meta):
        with open(self.path(meta["id"], ".json"), "w") as f:
            json.dump(meta, f)

    def content(self, file_id):
        try:
            with open(self.path(file_id, ".bin"), "rb") as f:
                return f.read()
        except FileNotFoundError:
            return b""

    def write(self, file_id, data):
        with open(self.path(file_id, ".bin"), "wb") as f:
            f.write(data)

    def all(self):
        for name in sorted(os.listdir(self.folder)):
            if name.endswith(".json") and name != "about.json":
                with open(os.path.join(self.folder, name)) as f:
                    yield json.load(f)

    def resource(self, meta, base):
        fid = meta["id"]
        res = {"kind": "drive#file", "id": fid, "title": meta["title"],
               "description": meta.get("description", ""), "mimeType": meta["mimeType"],
               "createdDate": meta["createdDate"], "modifiedDate": meta["modifiedDate"],
               "modifiedByMeDate": meta.get("modifiedByMeDate", meta["modifiedDate"]),
               "editable": True, "alternateLink": base + "file/d/" + fid + "/view?id=" + fid + "&usp=drive",
               "labels": {"trashed": meta.get("trashed", False), "hidden": False},
               "parents": [self.parent(p, base) for p in meta.get("parents", [])]}
        kind = meta["mimeType"]
        if kind == DOCUMENT:
            res["exportLinks"] = {"text/plain": base + "export/" + fid + "?mimeType=text%2Fplain"}
        elif not kind.startswith(GOOGLE_TYPES):
            res["downloadUrl"] = base + "download/" + fid
            res["fileSize"] = len(self.content(fid))
            ext = os.path.splitext(meta["title"])[1]
            res["fileExtension"] = ext[1:] if ext else ""
            if kind.startswith("image/"):
                res["thumbnailLink"] = base + "thumbnail/" + fid
        return res

    def parent(self, pid, base):
        return {"kind": "drive#parentReference", "id": pid, "isRoot": pid == self.root}


class Query:
    """The q of files.list: clauses joined by "and", e.g.
    'ID' in parents and trashed = false and hidden = false."""
    CLAUSE = re.compile(r"""\s*(?:'((?:[^'\\]|\\.)*)'\s+in\s+parents|(trashed|hidden)\s*=\s*(true|false)|"""
                        r"""(title|mimeType)\s*(=|!=|contains)\s*'((?:[^'\\]|\\.)*)')\s*(?:and\b|$)""", re.I)

    def __init__(self, text, store):
        self.tests = []
        pos = 0
        text = text or ""
        while pos < len(text):
            m = self.CLAUSE.match(text, pos)
            if not m or m.end() == pos:
                raise ApiError(400, "Invalid query: %s" % text)
            pos = m.end()
            if m.group(1) is not None:
                parent = store.resolve(self.unquote(m.group(1)))
                self.tests.append(lambda meta, p=parent: p in meta.get("parents", []))
            elif m.group(2):
                field, value = m.group(2).lower(), m.group(3).lower() == "true"
                self.tests.append(lambda meta, f=field, v=value: bool(meta.get(f, False)) == v)
            else:
                field, op, value = m.group(4), m.group(5).lower(), self.unquote(m.group(6))
                self.tests.append(lambda meta, f=field, o=op, v=value:
                                  (meta[f] == v) if o == "=" else (meta[f] != v) if o == "!=" else (v in meta[f]))

    @staticmethod
    def unquote(text):
        return re.sub(r"\\(.)", r"\1", text)

    def matches(self, meta):
        return all(test(meta) for test in self.tests)


class TextOfHtml(html.parser.HTMLParser):
    def __init__(self):
        html.parser.HTMLParser.__init__(self)
        self.parts = []

    def handle_data(self, data):
        self.parts.append(data)


def ocr(data):
    """The text tesseract reads in the image."""
    with tempfile.TemporaryDirectory() as tmp:
        image = os.path.join(tmp, "image")
        with open(image, "wb") as f:
            f.write(data)
        done = subprocess.run(["tesseract", image, "stdout"], capture_output=True)
        if done.returncode != 0:
            raise ApiError(400, "OCR failed: " + done.stderr.decode("utf-8", "replace").strip())
        return done.stdout


def png_thumbnail(data, size=220):
    """Scales an 8-bit, non-interlaced PNG down to at most size pixels (nearest neighbour)."""
    if data[:8] != b"\x89PNG\r\n\x1a\n":
        return data
    pos, chunks, idat = 8, [], b""
    while pos < len(data):
        length, kind = struct.unpack(">I4s", data[pos:pos + 8])
        body = data[pos + 8:pos + 8 + length]
        pos += 12 + length
        if kind == b"IHDR":
            width, height, depth, colour, _, _, interlace = struct.unpack(">IIBBBBB", body)
        elif kind == b"IDAT":
            idat += body
        elif kind in (b"PLTE", b"tRNS"):
            chunks.append((kind, body))
    if depth != 8 or interlace or max(width, height) <= size:
        return data
    bpp = {0: 1, 2: 3, 3: 1, 4: 2, 6: 4}[colour]
    raw, stride = zlib.decompress(idat), width * bpp
    rows, prev = [], bytearray(stride)
    for y in range(height):
        kind, line = raw[y * (stride + 1)], bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        for i in range(stride):
            a = line[i - bpp] if i >= bpp else 0
            b, c = prev[i], prev[i - bpp] if i >= bpp else 0
            if kind == 1:
                line[i] = (line[i] + a) & 255
            elif kind == 2:
                line[i] = (line[i] + b) & 255
            elif kind == 3:
                line[i] = (line[i] + (a + b) // 2) & 255
            elif kind == 4:
                p = a + b - c
                pa, pb, pc = abs(p - a), abs(p - b), abs(p - c)
                line[i] = (line[i] + (a if pa <= pb and pa <= pc else b if pb <= pc else c)) & 255
        rows.append(line)
        prev = line
    scale = max(width, height) / size
    w, h = max(1, int(width / scale)), max(1, int(height / scale))
    out = bytearray()
    for y in range(h):
        row = rows[int(y * scale)]
        out.append(0)
        for x in range(w):
            sx = int(x * scale) * bpp
            out += row[sx:sx + bpp]

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    png = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, colour, 0, 0, 0))
    for kind, body in chunks:
        png += chunk(kind, body)
    return png + chunk(b"IDAT", zlib.compress(bytes(out))) + chunk(b"IEND", b"")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    store = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))

    # -- plumbing
    def base(self):
        return "http://%s/" % (self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_port)

    def body(self):
        return self.data

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(length) if length else b""
        return gzip.decompress(data) if self.headers.get("Content-Encoding") == "gzip" else data

    def json_body(self):
        data = self.body()
        try:
            return json.loads(data.decode("utf-8")) if data else {}
        except ValueError:
            raise ApiError(400, "Invalid JSON body")

    def send(self, code, data=b"", kind="application/json; charset=UTF-8", headers=()):
        if isinstance(data, (dict, list)):
            data = json.dumps(data).encode("utf-8")
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        if code != 204:
            self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def handle_any(self):
        self.data = self.read_body()
        url = urllib.parse.urlsplit(self.path)
        self.query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        parts = [urllib.parse.unquote(p) for p in url.path.strip("/").split("/")]
        try:
            with lock:
                if parts[0] in ("download", "export", "thumbnail") and len(parts) == 2:
                    return getattr(self, "link_" + parts[0])(parts[1])
                auth = self.headers.get("Authorization") or ""
                if not auth.startswith("Bearer ") or len(auth) <= 7:
                    raise ApiError(401, "Login Required")
                if parts[:3] == ["upload", "drive", "v2"]:
                    return self.upload(parts[3:])
                if parts[:2] == ["drive", "v2"]:
                    return self.api(parts[2:])
                raise ApiError(404, "Not Found")
        except ApiError as e:
            self.send(e.code, {"error": {"code": e.code, "message": e.message,
                                         "errors": [{"domain": "global", "reason": "error", "message": e.message}]}})

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = handle_any

    def flag(self, name):
        return self.query.get(name, "false").lower() == "true"

    # -- drive/v2
    def api(self, p):
        s, m = self.store, self.command
        if p == ["about"] and m == "GET":
            used = sum(len(s.content(meta["id"])) for meta in s.all() if not meta["mimeType"].startswith(GOOGLE_TYPES))
            return self.send(200, {"kind": "drive#about", "name": s.user, "user": {"displayName": s.user},
                                   "quotaBytesUsed": used, "quotaBytesTotal": 15 * 1024 ** 3,
                                   "rootFolderId": s.root})
        if p == ["files"] and m == "GET":
            query = Query(self.query.get("q"), s)
            items = sorted((meta for meta in s.all() if meta["id"] != s.root and query.matches(meta)),
                           key=lambda meta: (meta["createdDate"], meta["id"]))
            start = int(self.query.get("pageToken") or 0)
            size = int(self.query.get("maxResults") or PAGE_SIZE)
            page = {"kind": "drive#fileList", "items": [s.resource(meta, self.base()) for meta in items[start:start + size]]}
            if start + size < len(items):
                page["nextPageToken"] = str(start + size)
            return self.send(200, page)
        if p == ["files"] and m == "POST":
            meta = self.insert(self.json_body(), b"", None)
            return self.send(200, s.resource(meta, self.base()))
        if len(p) >= 2 and p[0] == "files":
            meta = s.load(p[1])
            rest = p[2:]
            if not rest and m == "GET":
                return self.send(200, s.resource(meta, self.base()))
            if not rest and m in ("PUT", "PATCH"):
                self.update(meta, self.json_body(), None, None)
                return self.send(200, s.resource(meta, self.base()))
            if not rest and m == "DELETE":
                for ext in (".json", ".bin"):
                    if os.path.exists(s.path(meta["id"], ext)):
                        os.remove(s.path(meta["id"], ext))
                return self.send(204)
            if rest == ["trash"] and m == "POST":
                meta["trashed"] = True
                s.save(meta)
                return self.send(200, s.resource(meta, self.base()))
            if rest and rest[0] == "parents":
                return self.parents(meta, rest[1:])
            if rest and rest[0] == "properties":
                return self.properties(meta, rest[1:])
        raise ApiError(404, "Not Found")

    def parents(self, meta, rest):
        s, m = self.store, self.command
        if not rest and m == "GET":
            return self.send(200, {"kind": "drive#parentList", "items": [s.parent(pid, self.base()) for pid in meta["parents"]]})
        if not rest and m == "POST":
            pid = s.resolve(self.json_body().get("id") or "")
            if s.load(pid)["mimeType"] != FOLDER:
                raise ApiError(400, "Parent is not a folder: %s" % pid)
            if pid not in meta["parents"]:
                meta["parents"].append(pid)
                s.save(meta)
            return self.send(200, s.parent(pid, self.base()))
        if len(rest) == 1 and m == "DELETE":
            pid = s.resolve(rest[0])
            if pid not in meta["parents"]:
                raise ApiError(404, "Parent not found: %s" % rest[0])
            meta["parents"].remove(pid)
            s.save(meta)
            return self.send(204)
        raise ApiError(404, "Not Found")

    def properties(self, meta, rest):
        """A property is known by its key and visibility (private when none is given)."""
        s, m = self.store, self.command
        props = meta.setdefault("properties", {})

        def resource(name):
            key, visibility = name.split("/", 1)
            return {"kind": "drive#property", "key": key, "visibility": visibility, "value": props[name]}
        if not rest and m == "GET":
            return self.send(200, {"kind": "drive#propertyList", "items": [resource(n) for n in props]})
        if not rest and m == "POST":
            body = self.json_body()
            if not body.get("key"):
                raise ApiError(400, "Property key required")
            name = body["key"] + "/" + (body.get("visibility") or "PRIVATE").upper()
        elif len(rest) == 1:
            name = rest[0] + "/" + (self.query.get("visibility") or "PRIVATE").upper()
            if name not in props:
                raise ApiError(404, "Property not found: key = %s" % rest[0])
            if m == "GET":
                return self.send(200, resource(name))
            if m == "DELETE":
                del props[name]
                s.save(meta)
                return self.send(204)
            body = self.json_body()
            if m not in ("PUT", "PATCH"):
                raise ApiError(404, "Not Found")
        else:
            raise ApiError(404, "Not Found")
        props[name] = str(body.get("value", ""))
        s.save(meta)
        return self.send(200, resource(name))

    # -- metadata and content
    def insert(self, body, data, content_type):
        s = self.store
        parents = [s.resolve(p.get("id") or "root") for p in body.get("parents") or []] or [s.root]
        for pid in parents:
            s.load(pid)
        stamp = now()
        meta = {"id": s.new_id(), "title": body.get("title") or "Untitled", "description": body.get("description", ""),
                "mimeType": body.get("mimeType") or content_type or "application/octet-stream",
                "parents": parents, "createdDate": stamp, "modifiedDate": stamp, "trashed": False, "properties": {}}
        self.store_content(meta, data, content_type)
        s.save(meta)
        return meta

    def update(self, meta, body, data, content_type):
        for field in ("title", "description", "mimeType"):
            if body.get(field):
                meta[field] = body[field]
        if body.get("parents"):
            meta["parents"] = [self.store.resolve(p["id"]) for p in body["parents"]]
        if data is not None:
            self.store_content(meta, data, content_type)
        stamp = now()
        meta["modifiedDate"] = rfc3339(body["modifiedDate"]) if self.flag("setModifiedDate") and body.get("modifiedDate") else stamp
        meta["modifiedByMeDate"] = meta["modifiedDate"]
        self.store.save(meta)

    def store_content(self, meta, data, content_type):
        """Content as uploaded, or, asked with ocr/convert, as the text of a Google document."""
        kind = content_type or meta["mimeType"]
        if self.flag("ocr") and kind in OCR_TYPES:
            data, meta["mimeType"] = ocr(data), DOCUMENT
        elif self.flag("convert") and kind in ("text/plain", "text/html"):
            if kind == "text/html":
                parser = TextOfHtml()
                parser.feed(data.decode("utf-8", "replace"))
                data = "".join(parser.parts).encode("utf-8")
            meta["mimeType"] = DOCUMENT
        elif content_type and not meta["mimeType"].startswith(GOOGLE_TYPES):
            meta["mimeType"] = content_type
        elif meta["mimeType"].startswith(GOOGLE_TYPES) and meta["mimeType"] != DOCUMENT and data:
            raise ApiError(400, "Cannot store content in %s" % meta["mimeType"])
        self.store.write(meta["id"], data)

    # -- upload/drive/v2/files[/ID]: Google.Apis' resumable upload
    def upload(self, p):
        if self.query.get("upload_id"):
            return self.upload_chunk(sessions.get(self.query["upload_id"]))
        if self.query.get("uploadType") != "resumable":
            raise ApiError(400, "Only uploadType=resumable is served")
        if p == ["files"] and self.command == "POST":
            file_id = None
        elif len(p) == 2 and p[0] == "files" and self.command in ("PUT", "POST"):
            file_id = self.store.load(p[1])["id"]
        else:
            raise ApiError(404, "Not Found")
        upload_id = uuid.uuid4().hex
        length = self.headers.get("X-Upload-Content-Length")
        sessions[upload_id] = {"file": file_id, "body": self.json_body(), "query": dict(self.query),
                               "type": self.headers.get("X-Upload-Content-Type"),
                               "length": int(length) if length else None, "data": bytearray()}
        location = self.base() + "upload/drive/v2/files" + ("/" + file_id if file_id else "") + \
            "?uploadType=resumable&upload_id=" + upload_id
        self.send(200, b"", headers=[("Location", location)])

    def upload_chunk(self, session):
        if session is None:
            raise ApiError(404, "Upload session not found")
        data = self.body()
        m = re.match(r"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)", self.headers.get("Content-Range") or "")
        if not m:
            raise ApiError(400, "Content-Range required")
        if m.group(1) is not None:
            if int(m.group(1)) != len(session["data"]) or int(m.group(2)) - int(m.group(1)) + 1 != len(data):
                raise ApiError(400, "Chunk does not continue the upload")
            session["data"] += data
        if m.group(3) != "*":
            session["length"] = int(m.group(3))
        if session["length"] is None or len(session["data"]) < session["length"]:
            headers = [("Range", "bytes=0-%d" % (len(session["data"]) - 1))] if session["data"] else []
            return self.send(308, b"", headers=headers)
        sessions.pop(self.query["upload_id"])
        self.query = session["query"]
        if session["file"] is None:
            meta = self.insert(session["body"], bytes(session["data"]), session["type"])
        else:
            meta = self.store.load(session["file"])
            self.update(meta, session["body"], bytes(session["data"]), session["type"])
        self.send(200, self.store.resource(meta, self.base()))

    # -- links
    def link_download(self, file_id):
        meta = self.store.load(file_id)
        if meta["mimeType"].startswith(GOOGLE_TYPES):
            raise ApiError(400, "Google documents are exported, not downloaded")
        data = self.store.content(meta["id"])
        m = re.match(r"bytes=(\d+)-(\d*)$", self.headers.get("Range") or "")
        if m and int(m.group(1)) < len(data):
            first = int(m.group(1))
            last = min(int(m.group(2)) if m.group(2) else len(data) - 1, len(data) - 1)
            return self.send(206, data[first:last + 1], meta["mimeType"],
                             [("Content-Range", "bytes %d-%d/%d" % (first, last, len(data)))])
        self.send(200, data, meta["mimeType"])

    def link_export(self, file_id):
        meta = self.store.load(file_id)
        if meta["mimeType"] != DOCUMENT or self.query.get("mimeType") != "text/plain":
            raise ApiError(400, "Export to %s is not served" % self.query.get("mimeType"))
        self.send(200, self.store.content(meta["id"]), "text/plain; charset=UTF-8")

    def link_thumbnail(self, file_id):
        meta = self.store.load(file_id)
        if not meta["mimeType"].startswith("image/"):
            raise ApiError(404, "No thumbnail for %s" % file_id)
        data = self.store.content(meta["id"])
        if meta["mimeType"] == "image/png":
            self.send(200, png_thumbnail(data), "image/png")
        else:
            self.send(200, data, meta["mimeType"])


def main():
    port, folder = int(sys.argv[1]), sys.argv[2]
    Handler.store = Store(folder, sys.argv[3] if len(sys.argv) > 3 else "Drive User")
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
