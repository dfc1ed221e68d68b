#!/usr/bin/env python3
"""Stand-in for the public-IP service (api.ipify.org) and the location service (ip-api.com/json/).

Serves both on 127.0.0.1 at the port given: GET / answers the address the request came from,
GET /json/<ip> answers ip-api's JSON for the range of the table that holds the address.
Usage: ipservices.py PORT [TABLE.csv]  (the table defaults to iplocations.csv beside this file)
"""
import csv
import ipaddress
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

table_path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "iplocations.csv")
with open(table_path, newline="") as table:
    ranges = list(csv.DictReader(table))


def locate(ip):
    address = ipaddress.ip_address(ip)
    for row in ranges:
        if ipaddress.ip_address(row["start"]) <= address <= ipaddress.ip_address(row["end"]):
            fields = {k: v for k, v in row.items() if k not in ("start", "end")}
            return {"status": "success", **fields, "query": ip}
    return {"status": "fail", "message": "reserved range", "query": ip}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/":
            self.answer("text/plain", self.client_address[0])
        elif self.path.startswith("/json/"):
            self.answer("application/json", json.dumps(locate(self.path[len("/json/"):])))
        else:
            self.send_error(404)

    def answer(self, content_type, text):
        body = text.encode()
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
