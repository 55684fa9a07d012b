#!/usr/bin/env python3
"""Stand-in for Sina's widget JSON service, which is gone: serves /widget/getusermblog.php?uid=N on
127.0.0.1 from posts.json beside it (each user's posts, newest first). Usage: sina.py PORT"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "posts.json"), encoding="utf-8") as f:
    POSTS = json.load(f)


class Widget(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/widget/getusermblog.php":
            self.send_error(404)
            return
        uid = parse_qs(url.query).get("uid", [""])[0]
        posts = POSTS.get(uid)
        reply = ({"errno": 0, "errmsg": "", "count": len(posts), "result": posts} if posts is not None
                 else {"errno": 1, "errmsg": "user %s not found" % uid, "count": 0, "result": []})
        body = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Widget).serve_forever()
