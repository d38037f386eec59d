#!/usr/bin/env python3
"""Stand-in for the maker's upload web service (WEBSERVICE_V2), which cannot be had here.

A small SOAP server (document/literal, namespace urn:fileupload) on 127.0.0.1 doing the work of
the operations NetUpload's client calls: Authenticate, StartUploadFile, SetFileOption,
UploadFileChunk, EndUploadEx and CloseSession. Finished files, with their options in
<name>.options, are written into FOLDER.

Usage: python3 stubs/upload-server.py PORT LOGIN PASSWORD FOLDER
"""
import base64
import http.server
import os
import sys
import uuid
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

NS = "urn:fileupload"
port, login, password, folder = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
sessions = {}  # session id -> {file id: {"name", "size", "data", "options"}}


def local(tag):
    return tag.rsplit("}", 1)[-1]


def authenticate(p):
    if p.get("login") == login and p.get("password") == password:
        sid = uuid.uuid4().hex
        sessions[sid] = {}
        return {"success": True, "sessionId": sid}
    return {"success": False}


def start_upload_file(p):
    files = sessions.get(p.get("sessionId"))
    if files is None:
        return {"result": False, "errorMessage": "unknown session"}
    fid = uuid.uuid4().hex
    files[fid] = {"name": os.path.basename(p.get("fileName", "")), "size": int(p.get("size", "0")),
                  "data": bytearray(), "options": {}}
    return {"result": True, "fileId": fid, "authentId": uuid.uuid4().hex}


def file_of(p):
    return sessions.get(p.get("sessionId"), {}).get(p.get("fileId"))


def set_file_option(p):
    f = file_of(p)
    if f is None:
        return {"result": False}
    f["options"][p.get("key")] = p.get("value") or ""
    return {"result": True}


def upload_file_chunk(p):
    f = file_of(p)
    if f is None:
        return {"result": False, "errorMessage": "unknown file"}
    data, pos, chunk = f["data"], int(p.get("position", "0")), base64.b64decode(p.get("bytes") or "")
    if len(data) < pos:
        data.extend(b"\0" * (pos - len(data)))
    data[pos:pos + len(chunk)] = chunk
    return {"result": True}


def end_upload_ex(p):
    f = file_of(p)
    if f is None:
        return {"result": False, "errorMessage": "unknown file"}
    if len(f["data"]) != f["size"]:
        return {"result": False, "errorMessage": "%d bytes received, %d expected" % (len(f["data"]), f["size"])}
    with open(os.path.join(folder, f["name"]), "wb") as out:
        out.write(f["data"])
    with open(os.path.join(folder, f["name"] + ".options"), "w") as out:
        out.writelines("%s=%s\n" % kv for kv in f["options"].items())
    del sessions[p.get("sessionId")][p.get("fileId")]
    return {"result": True, "launch": False}


def close_session(p):
    return {"result": sessions.pop(p.get("sessionId"), None) is not None}


OPERATIONS = {"Authenticate": authenticate, "StartUploadFile": start_upload_file,
              "SetFileOption": set_file_option, "UploadFileChunk": upload_file_chunk,
              "EndUploadEx": end_upload_ex, "CloseSession": close_session}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        request = next(e for e in ET.fromstring(body).iter() if local(e.tag) == "Body")[0]
        operation = local(request.tag)
        params = {local(child.tag): child.text for child in request}
        values = "".join("<%s>%s</%s>" % (k, escape(str(v).lower() if isinstance(v, bool) else str(v)), k)
                         for k, v in OPERATIONS[operation](params).items())
        answer = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">'
                  '<soap:Body><%sResponse xmlns="%s"><return>%s</return></%sResponse></soap:Body></soap:Envelope>'
                  % (operation, NS, values, operation)).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def log_message(self, *args):
        pass


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
