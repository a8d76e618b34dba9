"""Stand-in for the update service that the installer asks for its components.

Answers GET /agent/CustomerpluginApp/checkupdate?os=windows&... with JSON naming the plugin zip
(version, download_url, checksum) and serves that zip, which holds CustomerPluginApp.exe.
A missing or unknown os gets a 400 error reply. Binds to 127.0.0.1.

    python3 stubs/update_server.py [port]     (default port 8765)
"""
import hashlib
import io
import json
import sys
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CHECK_UPDATE_PATH = "/agent/CustomerpluginApp/checkupdate"
ZIP_PATH = "/agent/CustomerpluginApp/CustomerpluginApplication.zip"
VERSION = "1.0.0"


def build_zip():
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("CustomerPluginApp.exe", b"MZ customer plugin app " + VERSION.encode())
    return buffer.getvalue()


ZIP_BYTES = build_zip()


class Handler(BaseHTTPRequestHandler):
    def send_body(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_json(self, status, obj):
        self.send_body(status, json.dumps(obj).encode(), "application/json")

    def do_GET(self):
        url = urlparse(self.path)
        params = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == CHECK_UPDATE_PATH:
            if params.get("os") != "windows":
                self.send_json(400, {"error": "unsupported os: %s" % params.get("os", "")})
                return
            self.send_json(200, {
                "version": VERSION,
                "download_url": ZIP_PATH,
                "checksum": hashlib.sha256(ZIP_BYTES).hexdigest(),
            })
        elif url.path == ZIP_PATH:
            self.send_body(200, ZIP_BYTES, "application/zip")
        else:
            self.send_json(404, {"error": "not found"})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
