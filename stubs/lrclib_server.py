#!/usr/bin/env python3
"""STAND-IN for the LRCLIB lyrics web service, which is not reachable here.

Answers the two calls ToSing makes, on 127.0.0.1 only, by searching a JSON file of records in
LRCLIB's shape (id, trackName, artistName, albumName, duration, plainLyrics, syncedLyrics):
  GET /api/get?track_name=..&artist_name=..&duration=..   one record, or 404
  GET /api/search?track_name=..[&artist_name=..]          list of records
Usage: lrclib_server.py [data.json] [port]   (defaults: lrclib-data.json beside this file, 8765)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA_FILE = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "lrclib-data.json")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


def norm(text):
    return " ".join((text or "").casefold().split())


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with open(DATA_FILE, encoding="utf-8") as f:
            records = json.load(f)
        track = norm(query.get("track_name"))
        artist = norm(query.get("artist_name"))

        if url.path == "/api/get":
            duration = float(query.get("duration", "0") or 0)
            found = [r for r in records
                     if norm(r.get("trackName")) == track and norm(r.get("artistName")) == artist
                     and abs(float(r.get("duration", 0)) - duration) <= 2]
            if found:
                return self.reply(200, found[0])
            return self.reply(404, {"code": 404, "name": "TrackNotFound", "message": "Failed to find specified track"})

        if url.path == "/api/search":
            found = [r for r in records
                     if track and track in norm(r.get("trackName"))
                     and (not artist or artist in norm(r.get("artistName")))]
            return self.reply(200, found)

        return self.reply(404, {"code": 404, "name": "NotFound", "message": "Not found"})

    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
