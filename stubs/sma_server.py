#!/usr/bin/env python3
"""Stand-in for the TORRATRO SMA server, for KMenu's snooze requests; listens on 127.0.0.1 only.
Usage: sma_server.py PORT
GET  /service/kbot_service_notsoap.php?METHOD=getuploadpath&KUID=K&FILENAME=F answers the upload path.
POST /upload?KUID=K&FILENAME=F stores the body as received/K/F under the working folder."""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit
from xml.sax.saxutils import escape


class Handler(BaseHTTPRequestHandler):
    def query(self):
        url = urlsplit(self.path)
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        if not args.get("KUID") or not args.get("FILENAME"):
            return url.path, None
        return url.path, args

    def answer(self, code, body=b""):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path, args = self.query()
        if path != "/service/kbot_service_notsoap.php" or not args or args.get("METHOD") != "getuploadpath":
            return self.answer(400)
        upload = "http://127.0.0.1:%d/upload?%s" % (self.server.server_port,
                                                   urlencode({"KUID": args["KUID"], "FILENAME": args["FILENAME"]}))
        self.answer(200, ('<path xsi:type="xsd:string">%s</path>' % escape(upload)).encode())

    def do_POST(self):
        path, args = self.query()
        if path != "/upload" or not args:
            return self.answer(400)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        folder = os.path.join("received", args["KUID"])
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, args["FILENAME"]), "wb") as f:
            f.write(body)
        self.answer(200)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
