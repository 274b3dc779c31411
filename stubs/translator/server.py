#!/usr/bin/env python3
"""Stands in for Microsoft Translator (plain stand-in, python3 stdlib only), on 127.0.0.1.

  POST /v2/OAuth2-13         token service: form client_id, client_secret -> token JSON
                             (400 when either is empty)
  POST /V2/soap.svc          SOAP LanguageService.Translate -> "[from>to] text"
  GET  /v2/Http.svc/Detect   ?text= -> language code, as a DataContractSerializer string
  GET  /v2/Http.svc/Speak    ?text=&language=&format= -> MP3: an ID3v2 tag and silent MPEG
                             frames, 10 plus 5 per character of text
Translate, Detect and Speak want "Authorization: Bearer TOKEN" with a token given out here.
Usage: server.py PORT
"""
import json
import secrets
import sys
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

NS_V2 = "http://api.microsofttranslator.com/V2"
NS_SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
NS_SER = "http://schemas.microsoft.com/2003/10/Serialization/"

tokens = set()
lock = threading.Lock()

# Words that mark a language; Detect picks the language with the most of them in the text.
MARKERS = {
    "en": "the and is are of to this that with you it".split(),
    "de": "der die das und ist nicht ein eine ich mit sie es".split(),
    "fr": "le la les et est une un je avec pas vous il".split(),
    "es": "el los las y es una un yo con no usted muy".split(),
    "it": "il gli e una uno io con non sono che di".split(),
}


def detect(text):
    words = [w.strip(".,;:!?\"'()").lower() for w in text.split()]
    best, score = "en", 0
    for code, marks in MARKERS.items():
        n = sum(1 for w in words if w in marks)
        if n > score:
            best, score = code, n
    return best


def id3v2_tag():
    text = b"\x00" + b"translator stand-in"  # encoding byte, then the text
    frame = b"TSSE" + len(text).to_bytes(4, "big") + b"\x00\x00" + text
    size = len(frame)
    syncsafe = bytes([(size >> 21) & 0x7F, (size >> 14) & 0x7F, (size >> 7) & 0x7F, size & 0x7F])
    return b"ID3\x03\x00\x00" + syncsafe + frame


def silent_mp3(text):
    # MPEG-1 Layer III, 32 kbit/s, 44100 Hz, mono, no CRC: 144*32000/44100 = 104 bytes a frame.
    # Side info and main data all zero: granules of no bits, which decode as silence.
    frame = bytes([0xFF, 0xFB, 0x10, 0xC0]) + bytes(104 - 4)
    return id3v2_tag() + frame * (10 + 5 * len(text))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("translator: " + (fmt % args) + "\n")

    def send(self, code, body, ctype):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        with lock:
            return auth.startswith("Bearer ") and auth[7:] in tokens

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n)

    def do_POST(self):
        path = urlparse(self.path).path
        data = self.body()
        if path.lower() == "/v2/oauth2-13":
            form = parse_qs(data.decode("ascii"))
            cid = form.get("client_id", [""])[0]
            secret = form.get("client_secret", [""])[0]
            if not cid or not secret:
                self.send(400, json.dumps({"error": "invalid_client",
                                           "error_description": "client_id and client_secret are required"}),
                          "application/json")
                return
            token = secrets.token_urlsafe(24)
            with lock:
                tokens.add(token)
            self.send(200, json.dumps({"access_token": token,
                                       "token_type": "http://schemas.xmlsoap.org/ws/2009/11/swt-token-profile-1.0",
                                       "expires_in": "600",
                                       "scope": form.get("scope", [""])[0]}), "application/json")
        elif path.lower() == "/v2/soap.svc":
            if not self.authorized():
                self.send(401, "no valid Authorization header", "text/plain")
                return
            req = ET.fromstring(data).find("{%s}Body/{%s}Translate" % (NS_SOAP, NS_V2))
            if req is None:
                self.send(500, fault("only Translate is served"), "text/xml; charset=utf-8")
                return
            arg = lambda name: req.findtext("{%s}%s" % (NS_V2, name)) or ""
            result = "[%s>%s] %s" % (arg("from"), arg("to"), arg("text"))
            resp = ET.Element("{%s}Envelope" % NS_SOAP)
            tr = ET.SubElement(ET.SubElement(ET.SubElement(resp, "{%s}Body" % NS_SOAP),
                                             "{%s}TranslateResponse" % NS_V2), "{%s}TranslateResult" % NS_V2)
            tr.text = result
            self.send(200, ET.tostring(resp, encoding="utf-8"), "text/xml; charset=utf-8")
        else:
            self.send(404, "not found", "text/plain")

    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        text = q.get("text", [""])[0]
        path = url.path.lower()
        if path not in ("/v2/http.svc/detect", "/v2/http.svc/speak"):
            self.send(404, "not found", "text/plain")
        elif not self.authorized():
            self.send(401, "no valid Authorization header", "text/plain")
        elif path.endswith("/detect"):
            self.send(200, '<string xmlns="%s">%s</string>' % (NS_SER, detect(text)), "application/xml")
        else:
            self.send(200, silent_mp3(text), "audio/mp3")


def fault(msg):
    return ('<s:Envelope xmlns:s="%s"><s:Body><s:Fault><faultcode>s:Client</faultcode>'
            '<faultstring>%s</faultstring></s:Fault></s:Body></s:Envelope>' % (NS_SOAP, msg))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
