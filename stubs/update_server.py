#!/usr/bin/env python3
"""Stand-in for the update server that the program asks for new releases.

GET /module/binding/latest answers {"version", "fileName", "downloadUrl"} for the newest
CaltaNo.Universal.Bindings.<version>.zip in the release folder (a version that does not read as
numbers ranks lowest), and the download URL serves that file. Listens on 127.0.0.1 only.
Usage: update_server.py RELEASE_FOLDER [PORT]
"""
import http.server
import json
import os
import re
import sys

RELEASE = re.compile(r"^CaltaNo\.Universal\.Bindings\.(.+)\.zip$")


def version_key(version):
    parts = version.lstrip("vV").split(".")
    if all(p.isdigit() for p in parts):
        return (1, [int(p) for p in parts])
    return (0, [])


class Handler(http.server.BaseHTTPRequestHandler):
    folder = "."

    def do_GET(self):
        if self.path.rstrip("/").endswith("/module/binding/latest"):
            releases = [(m.group(1), name) for name in os.listdir(self.folder)
                        if (m := RELEASE.match(name))]
            if not releases:
                return self.send_error(404, "no release")
            version, name = max(releases, key=lambda r: version_key(r[0]))
            host = self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port)
            body = json.dumps({"version": version, "fileName": name,
                               "downloadUrl": "http://%s/releases/%s" % (host, name)}).encode()
            return self.reply("application/json", body)
        if self.path.startswith("/releases/"):
            name = os.path.basename(self.path[len("/releases/"):])
            path = os.path.join(self.folder, name)
            if RELEASE.match(name) and os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.reply("application/zip", f.read())
        self.send_error(404)

    def reply(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    Handler.folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
