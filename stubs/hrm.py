#!/usr/bin/env python3
"""Stand-in for the HRM staff API. GET /Api/StaffApi/GetThongTinCanBoGiangVien?email=X answers {"data": record}
for the record whose Email is X, else {"data": null}. Records (fields as NhanVienHRM: Ho, Ten, HoTen, SoHieuCongChuc,
Email, GioiTinh, NgaySinh dd/MM/yyyy, ...) are the JSON list in the file named on the command line, read at each
request. Usage: hrm.py PORT RECORDS.json; listens on 127.0.0.1."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path.lower() != "/api/staffapi/getthongtincanbogiangvien":
            self.send_error(404)
            return
        email = parse_qs(url.query).get("email", [""])[0].lower()
        with open(sys.argv[2], encoding="utf-8") as records:
            record = next((r for r in json.load(records) if (r.get("Email") or "").lower() == email), None)
        body = json.dumps({"data": record}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
