#!/usr/bin/env python3
"""Stand-in for the invoice API server, which can't be had here.

A small HTTP server on a loopback port serving the three calls that the service makes:
  POST /auth/configHDDV          {"key_id"}          -> Data: the mailbox configs of that key
  POST /auth/token               {"token": key}      -> Data: a new token for a known key
  POST /hoa-don-dau-vao/import-xml (Bearer token)  {"data": Base64 XML, "nguon_upload"}
Keys and their mailboxes come from a JSON data file ({"key": [config, ...]}); each accepted
invoice is stored as <n>.xml and <n>.json (nguon_upload) in the store folder.

Usage: python3 invoice_api.py --data invoice_api_data.json --store DIR [--port 8085]
With --port 0 a free port is taken; the first line printed is "listening on PORT".
"""
import argparse
import base64
import json
import os
import secrets
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TTCHUNG_FIELDS = ("KHMSHDon", "KHHDon", "SHDon", "NLap")


def local_name(tag):
    return tag.rsplit("}", 1)[-1]


def is_invoice(xml_text):
    """An invoice is an HDon element whose TTChung holds the fields the service names files by."""
    try:
        root = ET.fromstring(xml_text)
    except ET.ParseError:
        return False
    for hdon in (e for e in root.iter() if local_name(e.tag) == "HDon"):
        for ttchung in (e for e in hdon.iter() if local_name(e.tag) == "TTChung"):
            present = {local_name(e.tag) for e in ttchung if (e.text or "").strip()}
            if all(f in present for f in TTCHUNG_FIELDS):
                return True
    return False


class Api:
    def __init__(self, keys, store):
        self.keys = keys
        self.store = store
        self.tokens = set()
        self.lock = threading.Lock()

    def config(self, body, _auth):
        configs = self.keys.get(body.get("key_id"))
        if configs is None:
            return {"Success": False, "ErrorMessage": "unknown key"}
        return {"Success": True, "Data": configs}

    def token(self, body, _auth):
        if body.get("token") not in self.keys:
            return {"Success": False, "ErrorMessage": "unknown key"}
        token = secrets.token_hex(16)
        with self.lock:
            self.tokens.add(token)
        return {"Success": True, "Data": token}

    def import_xml(self, body, auth):
        if not auth.startswith("Bearer ") or auth[7:] not in self.tokens:
            return {"Success": False, "ErrorMessage": "invalid token"}
        try:
            xml_text = base64.b64decode(body.get("data") or "", validate=True).decode("utf-8")
        except ValueError:
            return {"Success": False, "ErrorMessage": "data is not Base64 UTF-8"}
        if not is_invoice(xml_text):
            return {"Success": False, "ErrorMessage": "not an invoice XML"}
        with self.lock:
            n = len([f for f in os.listdir(self.store) if f.endswith(".xml")]) + 1
            with open(os.path.join(self.store, f"{n}.xml"), "w", encoding="utf-8") as f:
                f.write(xml_text)
            with open(os.path.join(self.store, f"{n}.json"), "w", encoding="utf-8") as f:
                json.dump({"nguon_upload": body.get("nguon_upload")}, f)
        return {"Success": True}


def make_handler(api):
    routes = {
        "/auth/configHDDV": api.config,
        "/auth/token": api.token,
        "/hoa-don-dau-vao/import-xml": api.import_xml,
    }

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            route = routes.get(self.path)
            if route is None:
                self.send_error(404)
                return
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            try:
                body = json.loads(raw.decode("utf-8"))
            except ValueError:
                body = None
            if not isinstance(body, dict):
                result = {"Success": False, "ErrorMessage": "invalid JSON"}
            else:
                result = route(body, self.headers.get("Authorization") or "")
            data = json.dumps(result).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, fmt, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", default=os.path.join(os.path.dirname(__file__), "invoice_api_data.json"))
    parser.add_argument("--store", required=True)
    parser.add_argument("--port", type=int, default=8085)
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        keys = json.load(f)
    os.makedirs(args.store, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(Api(keys, args.store)))
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
