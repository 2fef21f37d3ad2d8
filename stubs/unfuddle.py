#!/usr/bin/env python3
"""Stand-in for Unfuddle's hosted ticket API, which can't be had here; it is not Unfuddle.

Usage: unfuddle.py PORT USERNAME PASSWORD
Listens on 127.0.0.1:PORT, also as the HTTP proxy that http_proxy names. It answers
POST /api/v1/projects/<id>/tickets: 401 for wrong Basic credentials, 422 without a summary
or a priority from 1 to 5, else 201 with a Location header. Each ticket filed is printed on
one line: project, number, priority, summary, description (tab-separated, newlines as \\n).
The request log on stderr shows each request and its status.
"""
import base64, re, sys, urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer

port, username, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
credentials = "Basic " + base64.b64encode(f"{username}:{password}".encode()).decode()
tickets = []


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        match = re.fullmatch(r"/api/v1/projects/([^/]+)/tickets", urllib.parse.urlsplit(self.path).path)
        if not match:
            return self.answer(404)
        if self.headers.get("Authorization") != credentials:
            return self.answer(401)
        try:
            ticket = ET.fromstring(body)
            summary, priority = ticket.findtext("summary"), int(ticket.findtext("priority"))
        except (ET.ParseError, TypeError, ValueError):
            return self.answer(422)
        if not summary or not 1 <= priority <= 5:
            return self.answer(422)
        tickets.append(ticket)
        description = (ticket.findtext("description") or "").replace("\r", "").replace("\n", "\\n")
        print(match[1], len(tickets), priority, summary, description, sep="\t", flush=True)
        self.answer(201, f"/api/v1/projects/{match[1]}/tickets/{len(tickets)}")

    def answer(self, status, location=None):
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", "0")
        self.end_headers()


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
