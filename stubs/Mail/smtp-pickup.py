#!/usr/bin/env python3
"""Stand-in for the site's mail server: an SMTP server on 127.0.0.1 that writes every message it is
given, as it came, to a file of the pickup folder (Mono's SmtpClient can only send to a server).
Usage: smtp-pickup.py PICKUP_FOLDER [PORT]"""
import os, socketserver, sys, uuid

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 2525


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.reply("220 localhost pickup")
        while True:
            line = self.rfile.readline().decode("utf-8", "replace")
            if not line:
                return
            command = line[:4].upper()
            if command in ("HELO", "EHLO"):
                self.reply("250 localhost")
            elif command == "DATA":
                self.reply("354 end with .")
                lines = []
                while True:
                    data = self.rfile.readline().decode("utf-8", "replace")
                    if data in (".\r\n", ".\n", ""):
                        break
                    lines.append(data[1:] if data.startswith("..") else data)
                name = os.path.join(folder, str(uuid.uuid4()) + ".eml")
                with open(name + ".tmp", "w") as mail:
                    mail.writelines(lines)
                os.rename(name + ".tmp", name)
                self.reply("250 queued")
            elif command == "QUIT":
                self.reply("221 bye")
                return
            else:
                self.reply("250 ok")


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", port), Session) as server:
    server.serve_forever()
