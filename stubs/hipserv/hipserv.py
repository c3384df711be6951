#!/usr/bin/env python3
"""Stand-in for the HIPServ REST server of a Dalvetia NAS (the device is not here).

A small working replacement for tests and the example: it serves the paths and verbs that
SgHipServClient calls, keeps in memory what PUT and POST set, and answers each GET from that
state in the XML shape the client reads. It also takes the product registration form when a
run points its HTTP proxy at it. Standard library only.

    python3 hipserv.py --port 8080 [--serial SN] [--portal HOST] [--subscription premium|standard]
"""
import argparse
import re
import shutil
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlparse
from xml.etree import ElementTree
from xml.sax.saxutils import quoteattr

API = "/api/2.0/rest"
PREFS = API + "/server/config/prefs/"
PAGES = ("Setup", "Registration", "DateTime", "Notifications", "Dalvetia")
USER_NAME = re.compile(r"^[A-Za-z0-9][A-Za-z0-9._-]{0,31}$")
NAS_NAME = re.compile(r"^[A-Za-z0-9][A-Za-z0-9-]{0,14}$")


class State:
    def __init__(self, options):
        self.lock = threading.Lock()
        self.options = options
        self.prefs = {page: {} for page in PAGES}
        self.prefs["Dalvetia"]["dalvetia_serial_number"] = options.serial
        self.users = {}
        self.sessions = set()
        self.registrations = []


def errors(code, msg):
    return "<errors><error code=\"%d\" msg=%s/></errors>" % (code, quoteattr(msg))


class Handler(BaseHTTPRequestHandler):
    state = None

    def answer(self, status, body="", content_type="application/xml"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")

    def session_cookie(self):
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "HOMEBASEID":
                return value
        return None

    def do_GET(self):
        path = urlparse(self.path).path
        state = self.state
        with state.lock:
            if path.startswith(PREFS) and path[len(PREFS):] in PAGES:
                prefs = state.prefs[path[len(PREFS):]]
                items = "".join("<preference name=%s value=%s />" % (quoteattr(k), quoteattr(v))
                                for k, v in prefs.items() if k != "admin_password")
                return self.answer(200, "<preferences>%s</preferences>" % items)
            if path == API + "/accounts/users":
                items = "".join("<user username=%s displayName=%s isAdmin=\"%s\" isFamilyMember=\"%s\" />"
                                % (quoteattr(u["username"]), quoteattr(u["displayName"]),
                                   str(u["isAdmin"]).lower(), str(u["isFamilyMember"]).lower())
                                for u in state.users.values())
                return self.answer(200, "<users>%s</users>" % items)
            if path == API + "/usb/devices":
                usage = shutil.disk_usage(sys.path[0] or ".")
                return self.answer(200, "<usb_devices><usb_device><freespace>%d</freespace>"
                                        "<capacity>%d</capacity></usb_device></usb_devices>"
                                   % (usage.free // (1024 * 1024), usage.total // (1024 * 1024)))
            if path == API + "/server/config/branding":
                return self.answer(200, "<branding><property key=\"PortalServer\" value=%s /></branding>"
                                   % quoteattr(state.options.portal))
            if path == API + "/server/config":
                return self.answer(200, "<configuration subscription=%s />" % quoteattr(state.options.subscription))
        self.answer(404, errors(4, "Not found"))

    def do_PUT(self):
        path = urlparse(self.path).path
        page = path[len(PREFS):] if path.startswith(PREFS) else None
        if page not in PAGES:
            return self.answer(404, errors(4, "Not found"))
        try:
            prefs = {p.get("name"): p.get("value", "") for p in ElementTree.fromstring(self.body()).iter("preference")}
        except ElementTree.ParseError:
            return self.answer(400, errors(3, "Bad xml"))
        state = self.state
        with state.lock:
            if page == "Setup" and "admin_username" in prefs and "admin_username" in state.prefs["Setup"]:
                return self.answer(403, errors(4, "The admin account is already set"))
            if page == "Registration" and "hipserv_name" in prefs and not NAS_NAME.match(prefs["hipserv_name"]):
                return self.answer(400, errors(-10022, "Invalid drive name"))
            state.prefs[page].update(prefs)
        self.answer(200, "<preferences />")

    def do_POST(self):
        url = urlparse(self.path)
        if url.netloc and url.path.startswith("/nas/register.cgi"):
            return self.register()
        try:
            element = ElementTree.fromstring(self.body())
        except ElementTree.ParseError:
            return self.answer(400, errors(3, "Bad xml"))
        state = self.state
        with state.lock:
            if url.path == API + "/sessions":
                setup = state.prefs["Setup"]
                if ("admin_username" not in setup or element.get("user") != setup["admin_username"]
                        or element.get("password") != setup.get("admin_password")):
                    return self.answer(400, errors(13, "Invalid login combination"))
                session = uuid.uuid4().hex
                state.sessions.add(session)
                return self.answer(200, "<session href=\"%s/sessions/%s\" />" % (API, session))
            if url.path == API + "/accounts/users":
                if self.session_cookie() not in state.sessions:
                    return self.answer(401, errors(4, "No session"))
                name = element.get("username", "")
                if not USER_NAME.match(name):
                    return self.answer(400, errors(-10007, "Invalid user name"))
                if name.lower() in state.users:
                    return self.answer(400, errors(-10009, "Account already exists"))
                state.users[name.lower()] = {"username": name, "displayName": element.get("displayName", ""),
                                             "isAdmin": element.get("isAdmin") == "1",
                                             "isFamilyMember": element.get("isFamilyMember") == "1",
                                             "password": element.get("password", "")}
                return self.answer(200, "<user username=%s />" % quoteattr(name))
        self.answer(404, errors(4, "Not found"))

    def register(self):
        form = dict(parse_qsl(self.body(), keep_blank_values=True))
        empty = sorted(k for k, v in form.items() if not v.strip())
        if not form or empty:
            return self.answer(400, "Missing value: %s" % ", ".join(empty or ["form"]), "text/plain")
        with self.state.lock:
            self.state.registrations.append(form)
        print("registered: %s" % "&".join("%s=%s" % kv for kv in sorted(form.items())), flush=True)
        self.answer(200, "OK", "text/plain")

    def log_message(self, format, *args):
        sys.stderr.write("hipserv: %s\n" % (format % args))


def main():
    parser = argparse.ArgumentParser(description="Stand-in HIPServ REST server")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--serial", default="SN0000000001")
    parser.add_argument("--portal", default="portal.localhost")
    parser.add_argument("--subscription", choices=("premium", "standard"), default="standard")
    options = parser.parse_args()
    Handler.state = State(options)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    print("hipserv stand-in listening on 127.0.0.1:%d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
