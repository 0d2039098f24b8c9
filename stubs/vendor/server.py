#!/usr/bin/env python3
"""Stand-in for the vendor's servers (package repositories and app updates).

Nothing here is the vendor's code: it is a small local HTTP server that serves what the app
asks the vendor for, made at request time from the package folders beside this script:

    repos/<repo>/<package id>/<version>/package.json   (+ the version's other files)

Routes (BASE is the address printed on the first line, "Serving on BASE"):
    GET /repos/<repo>.json              JSON listing of a repository, made from its folders:
                                        {"name": "<repo>", "url": "BASE/repos/<repo>.json",
                                         "packages": {"<id>": {"versions": {"<version>":
                                           <package.json + "url": "BASE/repos/<repo>/<id>/<version>.zip">}}}}
    GET /repos/<repo>/<id>/<version>.zip  zip of that version folder (package.json at the root)
    GET /vcc/latest.json                {"version": "<--latest>", "url": "BASE/vcc/installer.exe"}
    GET /vcc/installer.exe              bytes standing for the app's installer (404 with --no-installer)
    GET /api/1/config                   {"sdkUnityVersion": "2019.4.31f1"}
    anything else                       404
HEAD answers every route as GET does, without the body.

Usage: server.py [--port N] [--repos DIR] [--latest VERSION] [--no-installer]
    --port N        port on 127.0.0.1 (default 0: any free port)
    --repos DIR     folder of repositories (default: repos beside this script)
    --latest V      the app's latest version, sent as given (default 1.1.0)
    --no-installer  the installer answers 404 (a failed download)
Serves until killed.
"""

import argparse
import io
import json
import os
import re
import sys
import urllib.parse
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SDK_UNITY_VERSION = "2019.4.31f1"

# A path segment that names a repo, package id or version: no separators, no "." or "..".
_SEGMENT = re.compile(r"^(?!\.{1,2}$)[A-Za-z0-9._+\-]+$")


class VendorHandler(BaseHTTPRequestHandler):
    server_version = "VendorStandIn/1.0"
    protocol_version = "HTTP/1.0"

    # quiet request logging
    def log_message(self, format, *args):
        pass

    def do_GET(self):
        self._handle(send_body=True)

    def do_HEAD(self):
        self._handle(send_body=False)

    # --- helpers -----------------------------------------------------------------------------

    def _base(self):
        host = self.headers.get("Host")
        if not host:
            addr, port = self.server.server_address[:2]
            host = "%s:%d" % (addr, port)
        return "http://" + host

    def _send(self, status, body, content_type, send_body):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if send_body:
            self.wfile.write(body)

    def _json(self, obj, send_body):
        body = json.dumps(obj, indent=2).encode("utf-8")
        self._send(200, body, "application/json", send_body)

    def _not_found(self, send_body):
        self._send(404, b"Not Found\n", "text/plain; charset=utf-8", send_body)

    def _repo_dir(self, repo):
        if not _SEGMENT.match(repo):
            return None
        path = os.path.join(self.server.repos_dir, repo)
        return path if os.path.isdir(path) else None

    # --- routes ------------------------------------------------------------------------------

    def _handle(self, send_body):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        parts = [p for p in path.split("/") if p]

        try:
            if len(parts) == 2 and parts[0] == "repos" and parts[1].endswith(".json"):
                return self._listing(parts[1][: -len(".json")], send_body)
            if len(parts) == 4 and parts[0] == "repos" and parts[3].endswith(".zip"):
                return self._zip(parts[1], parts[2], parts[3][: -len(".zip")], send_body)
            if parts == ["vcc", "latest.json"]:
                return self._json(
                    {"version": self.server.latest, "url": self._base() + "/vcc/installer.exe"},
                    send_body)
            if parts == ["vcc", "installer.exe"]:
                if self.server.no_installer:
                    return self._not_found(send_body)
                body = ("installer stand-in for version %s\n" % self.server.latest).encode("utf-8")
                return self._send(200, body, "application/octet-stream", send_body)
            if parts == ["api", "1", "config"]:
                return self._json({"sdkUnityVersion": SDK_UNITY_VERSION}, send_body)
        except (BrokenPipeError, ConnectionResetError):
            return
        except Exception as e:  # a broken package folder: say so instead of dropping the connection
            body = ("server error: %s\n" % e).encode("utf-8")
            return self._send(500, body, "text/plain; charset=utf-8", send_body)
        return self._not_found(send_body)

    def _listing(self, repo, send_body):
        repo_dir = self._repo_dir(repo)
        if repo_dir is None:
            return self._not_found(send_body)
        base = self._base()
        packages = {}
        for pkg_id in sorted(os.listdir(repo_dir)):
            pkg_dir = os.path.join(repo_dir, pkg_id)
            if not os.path.isdir(pkg_dir):
                continue
            versions = {}
            for version in sorted(os.listdir(pkg_dir)):
                manifest_path = os.path.join(pkg_dir, version, "package.json")
                if not os.path.isfile(manifest_path):
                    continue
                with open(manifest_path, "r", encoding="utf-8") as f:
                    manifest = json.load(f)
                manifest["url"] = "%s/repos/%s/%s/%s.zip" % (
                    base, urllib.parse.quote(repo), urllib.parse.quote(pkg_id),
                    urllib.parse.quote(version))
                versions[version] = manifest
            if versions:
                packages[pkg_id] = {"versions": versions}
        self._json({"name": repo, "url": "%s/repos/%s.json" % (base, urllib.parse.quote(repo)),
                    "packages": packages}, send_body)

    def _zip(self, repo, pkg_id, version, send_body):
        repo_dir = self._repo_dir(repo)
        if repo_dir is None or not _SEGMENT.match(pkg_id) or not _SEGMENT.match(version):
            return self._not_found(send_body)
        version_dir = os.path.join(repo_dir, pkg_id, version)
        if not os.path.isfile(os.path.join(version_dir, "package.json")):
            return self._not_found(send_body)
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as zf:
            for root, dirs, files in os.walk(version_dir):
                dirs.sort()
                for name in sorted(files):
                    full = os.path.join(root, name)
                    arcname = os.path.relpath(full, version_dir).replace(os.sep, "/")
                    zf.write(full, arcname)
        self._send(200, buf.getvalue(), "application/zip", send_body)


def main(argv=None):
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="Stand-in for the vendor's servers.")
    parser.add_argument("--port", type=int, default=0, help="port (default 0: any free port)")
    parser.add_argument("--repos", default=os.path.join(here, "repos"),
                        help="folder of repositories (default: repos beside this script)")
    parser.add_argument("--latest", default="1.1.0", help="the app's latest version (sent as given)")
    parser.add_argument("--no-installer", action="store_true", help="the installer answers 404")
    args = parser.parse_args(argv)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), VendorHandler)
    server.daemon_threads = True
    server.repos_dir = os.path.abspath(args.repos)
    server.latest = args.latest
    server.no_installer = args.no_installer

    print("Serving on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
