#!/usr/bin/env python3
"""A plain stand-in for a MUD or BBS server, to run AccessibleTelnet against here. It is no game:
it asks for the window size and terminal type, greets with what the client told it, and answers
each line. Usage: telnet-server.py [PORT] [--bbs]   (listens on 127.0.0.1, port 4000 by default)"""
import socket
import socketserver
import sys

IAC, DONT, DO, WONT, WILL, SB, SE = 255, 254, 253, 252, 251, 250, 240
ECHO, SGA, TTYPE, NAWS = 1, 3, 24, 31
BBS = "--bbs" in sys.argv
PORTS = [int(a) for a in sys.argv[1:] if a.isdigit()]


class Client(socketserver.BaseRequestHandler):
    def setup(self):
        self.buf = b""

    def next_event(self):
        """The next ('data', bytes), ('option', (verb, option)) or ('sub', payload); None at the end."""
        while True:
            buf = self.buf
            if buf and buf[0] != IAC:
                end = buf.find(bytes([IAC]))
                end = len(buf) if end < 0 else end
                self.buf = buf[end:]
                return "data", buf[:end]
            if len(buf) >= 2 and buf[1] == IAC:
                self.buf = buf[2:]
                return "data", bytes([IAC])
            if len(buf) >= 3 and buf[1] in (WILL, WONT, DO, DONT):
                self.buf = buf[3:]
                return "option", (buf[1], buf[2])
            if len(buf) >= 2 and buf[1] == SB and bytes([IAC, SE]) in buf:
                end = buf.find(bytes([IAC, SE]))
                self.buf = buf[end + 2:]
                return "sub", buf[2:end].replace(bytes([IAC, IAC]), bytes([IAC]))
            if len(buf) >= 2 and buf[1] not in (WILL, WONT, DO, DONT, SB):
                self.buf = buf[2:]
                continue
            chunk = self.request.recv(4096)
            if not chunk:
                return None
            self.buf += chunk

    def send(self, text):
        self.request.sendall(text.encode("utf-8") if isinstance(text, str) else text)

    def handle(self):
        if BBS:
            self.send(bytes([IAC, WILL, ECHO, IAC, WILL, SGA]))
        self.send(bytes([IAC, DO, NAWS, IAC, DO, TTYPE]))
        names, width, waiting = [], "not told", {NAWS, TTYPE}
        self.request.settimeout(3)
        try:
            while waiting:
                event = self.next_event()
                if event is None:
                    return
                kind, value = event
                if kind == "option" and value == (WILL, TTYPE):
                    self.send(bytes([IAC, SB, TTYPE, 1, IAC, SE]))
                elif kind == "option" and value[0] == WONT:
                    waiting.discard(value[1])
                elif kind == "sub" and value[:1] == bytes([NAWS]) and len(value) >= 5:
                    width = value[1] * 256 + value[2]
                    waiting.discard(NAWS)
                elif kind == "sub" and value[:2] == bytes([TTYPE, 0]):
                    name = value[2:].decode("ascii", "replace")
                    if names and names[-1] == name:
                        waiting.discard(TTYPE)
                    else:
                        names.append(name)
                        self.send(bytes([IAC, SB, TTYPE, 1, IAC, SE]))
        except socket.timeout:
            pass
        self.request.settimeout(None)
        mtts = next((n[5:] for n in names if n.startswith("MTTS ")), "not told")
        kind = "BBS" if BBS else "MUD"
        self.send(f"\x1b[1;32mWelcome to the stand-in {kind}!\x1b[0m\r\n"
                  + "=" * 40 + "\r\n"
                  + "The caf\u00e9 serves cr\u00e8me br\u00fbl\u00e9e.\r\n"
                  + f"You told me: terminal types {', '.join(names) or 'none'}; MTTS {mtts}; width {width}.\r\n"
                  + "> ")
        line = b""
        while True:
            event = self.next_event()
            if event is None:
                return
            if event[0] != "data":
                continue
            for byte in event[1]:
                if BBS:
                    self.send(bytes([byte]))
                if byte != 10:
                    line = line[:-1] if byte == 8 else line + bytes([byte])
                    continue
                text = line.replace(b"\r", b"").decode("utf-8", "replace")
                line = b""
                if text.strip() == "quit":
                    self.send("Goodbye.\r\n")
                    return
                self.send(f"You said: {text}\r\n> ")


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORTS[0] if PORTS else 4000), Client) as server:
        server.serve_forever()
