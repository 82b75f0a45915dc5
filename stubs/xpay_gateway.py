#!/usr/bin/env python3
# A stand-in for the payment gateway, which this project can't have: an HTTPS server on localhost
# that answers the form posts XPayClient sends. It never approves a payment.
#   LGD_TXNAME=Patch       the file LGD_FILE names, from --files, as text/plain; 404 when missing
#   Rollback, Report       a JSON reply that accepts them
#   no LGD_TXNAME          500
#   any other              LGD_AUTHCODE checked against SHA-1(LGD_TXID + the MID's key in --conf);
#                          a JSON reply of its own code and the posted fields
# Its certificate, for the name localhost alone, comes from a throw-away CA that it makes with
# openssl in --certs and adds to Mono's trust store with cert-sync --user.
import argparse
import hashlib
import http.server
import json
import os
import ssl
import subprocess
import sys
import urllib.parse

NOT_PAID = ("S001", "Not paid: this is the stand-in gateway")
BAD_AUTH = ("S002", "Wrong LGD_AUTHCODE")


def read_keys(path):
    keys = {}
    with open(path, encoding="euc-kr") as f:
        for line in f:
            if line and line[0] != ";" and line.find("=") > 0:
                name, value = line.split("=", 1)
                keys[name.strip()] = value.strip()
    return keys


def run(*args):
    subprocess.run(args, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def make_certs(folder):
    # Mono's user store is synced to this one CA at each start. Each new CA gets a name of its own,
    # since the store files a CA under its name.
    ca, cert, key, csr, ext = (os.path.join(folder, n) for n in ("ca.pem", "server.pem", "server.key", "server.csr", "server.ext"))
    if not os.path.exists(cert):
        os.makedirs(folder, exist_ok=True)
        with open(ext, "w") as f:
            f.write("subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
        run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
            "-subj", "/CN=XPay stand-in CA " + os.urandom(4).hex(), "-keyout", os.path.join(folder, "ca.key"), "-out", ca)
        run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost", "-keyout", key, "-out", csr)
        run("openssl", "x509", "-req", "-days", "30", "-in", csr, "-CA", ca, "-CAkey", os.path.join(folder, "ca.key"),
            "-CAcreateserial", "-extfile", ext, "-out", cert + ".new")
        os.replace(cert + ".new", cert)
    run("cert-sync", "--user", ca)
    return cert, key


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        fields = dict(urllib.parse.parse_qsl(body, keep_blank_values=True))
        print(self.path, json.dumps(fields, ensure_ascii=False), flush=True)

        name = fields.get("LGD_TXNAME")
        if not name:
            self.send_error(500)
        elif name == "Patch":
            path = os.path.join(self.server.files, os.path.basename(fields.get("LGD_FILE", "")))
            if not os.path.isfile(path):
                self.send_error(404)
            else:
                with open(path, "rb") as f:
                    self.reply(f.read(), "text/plain")
        elif name in ("Rollback", "Report"):
            self.reply_json({"LGD_RESPCODE": "0000", "LGD_RESPMSG": name + " accepted"})
        else:
            key = self.server.keys.get(fields.get("LGD_MID", ""), "")
            expected = hashlib.sha1((fields.get("LGD_TXID", "") + key).encode("utf-8")).hexdigest()
            code, msg = NOT_PAID if key and fields.get("LGD_AUTHCODE") == expected else BAD_AUTH
            self.reply_json({"LGD_RESPCODE": code, "LGD_RESPMSG": msg, "LGD_RESPONSE": [fields]})

    def reply_json(self, obj):
        self.reply(json.dumps(obj, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def reply(self, data, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="stand-in payment gateway")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--conf", required=True, help="mall.conf with a MID=key line per merchant")
    parser.add_argument("--files", required=True, help="folder of the files that Patch serves")
    parser.add_argument("--certs", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "certs"))
    args = parser.parse_args()

    cert, key = make_certs(args.certs)
    server = http.server.ThreadingHTTPServer(("localhost", args.port), Handler)
    server.keys = read_keys(args.conf)
    server.files = args.files
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
