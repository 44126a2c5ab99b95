#!/usr/bin/env python3
"""Stand-in for the video site, which cannot be reached here; not the real site.

Serves HTTP on 127.0.0.1 (port argument, default 8080) from videos/ID.flv and videos/ID.txt
(title on the first line, description lines after), also when asked as a proxy, so the program
reaches it with http_proxy=http://127.0.0.1:8080 and its own host names unchanged:
  GET /watch?v=ID            a page with the title, the watch_fullscreen line and the description
  GET /get_video?video_id=ID the bytes of ID.flv, the rest after N for "Range: bytes=N-",
                             in 64 KB pieces at a modest pace
"""
import os
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VIDEOS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "videos")
CHUNK = 65536
PAUSE = 0.05


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/watch":
            self.watch(query.get("v", [""])[0])
        elif url.path == "/get_video":
            self.get_video(query.get("video_id", [""])[0])
        else:
            self.send_error(404)

    def video_file(self, video_id, ext):
        path = os.path.join(VIDEOS, os.path.basename(video_id) + ext)
        return path if video_id and os.path.isfile(path) else None

    def watch(self, video_id):
        path = self.video_file(video_id, ".txt")
        if not path:
            return self.send_error(404)
        with open(path, encoding="utf-8") as f:
            lines = f.read().splitlines() or [""]
        page = ("<html><head><title>YouTube - %s</title></head><body>\n"
                "<script>var fullscreenUrl = '/watch_fullscreen?video_id=%s&t=%s&title=%s';</script>\n"
                "<span id=\"vidDescRemain\">%s</span>\n</body></html>\n"
                % (lines[0], video_id, uuid.uuid4().hex, lines[0], "<br/>".join(lines[1:])))
        body = page.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def get_video(self, video_id):
        path = self.video_file(video_id, ".flv")
        if not path:
            return self.send_error(404)
        size = os.path.getsize(path)
        start = 0
        wanted = self.headers.get("Range", "")
        if wanted.startswith("bytes=") and wanted.endswith("-"):
            start = int(wanted[6:-1])
            self.send_response(206)
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        else:
            self.send_response(200)
        self.send_header("Content-Type", "video/x-flv")
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        with open(path, "rb") as f:
            f.seek(start)
            try:
                while True:
                    piece = f.read(CHUNK)
                    if not piece:
                        break
                    self.wfile.write(piece)
                    time.sleep(PAUSE)
            except (BrokenPipeError, ConnectionResetError):
                pass  # the program paused or aborted the download


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
