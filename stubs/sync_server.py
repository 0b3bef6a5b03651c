#!/usr/bin/env python3
"""Stand-in for the sync server: listens on localhost and, for each connection, runs one sync
with the program in the order below, printing each step and each reply.

Framing (ServerStreamProcessor's): 02, type, 2-byte little-endian body length, body, 03.

  python3 stubs/sync_server.py --port N [--tls CERT KEY] [--out DIR] [--aiding FILE]
      [--open-url URL] [--app-update URL] [--firmware]
"""
import argparse
import os
import socket
import ssl
import struct
import uuid

CHUNK = 512  # data bodies stay well within the program's 1024-byte buffer


class Link:
    def __init__(self, conn):
        self.conn = conn
        self.buf = b""

    def send(self, msg_type, body=b""):
        print("server: send 0x%02X %s" % (msg_type, body[:32].hex()), flush=True)
        self.conn.sendall(bytes([0x02, msg_type]) + struct.pack("<H", len(body)) + body + b"\x03")

    def read(self):
        """The next message as (type, body), or None once the program has closed the link."""
        while True:
            if len(self.buf) >= 4:
                length = struct.unpack_from("<H", self.buf, 2)[0]
                if len(self.buf) >= length + 5:
                    if self.buf[0] != 0x02 or self.buf[length + 4] != 0x03:
                        raise ValueError("bad frame: " + self.buf[:length + 5].hex())
                    msg_type, body = self.buf[1], self.buf[4:4 + length]
                    self.buf = self.buf[length + 5:]
                    return msg_type, body
            data = self.conn.recv(4096)
            if not data:
                return None
            self.buf += data

    def expect(self, msg_type):
        while True:
            msg = self.read()
            if msg is None:
                raise ConnectionError("closed while waiting for 0x%02X" % msg_type)
            if msg[0] == msg_type:
                return msg[1]
            print("server: got 0x%02X %s while waiting for 0x%02X" % (msg[0], msg[1][:32].hex(), msg_type), flush=True)

    def request(self, msg_type, body=b"", expected=None):
        self.send(msg_type, body)
        reply = self.expect(msg_type)
        note = "" if expected is None else (" (expected %02x)" % expected)
        print("server: reply 0x%02X %s%s" % (msg_type, reply.hex(), note), flush=True)
        return reply

    def wait_for_close(self):
        while self.read() is not None:
            pass
        print("server: connection closed", flush=True)


def transfer_details(stream, direction, size, text):
    return bytes([stream, direction]) + struct.pack("<I", size) + text.encode("ascii")


def sync(link, args, number):
    reply = link.request(0xF5)
    print("server: app version %s" % reply[1:].decode("ascii"), flush=True)

    link.send(0x11)
    record = link.expect(0x11)
    print("server: device serial %s, firmware %d.%d" % (uuid.UUID(bytes_le=record[:16]), record[18], record[19]), flush=True)

    if args.open_url:
        link.request(0xF1, args.open_url.encode("ascii"))

    if args.aiding:
        with open(args.aiding, "rb") as f:
            aiding = f.read()
        link.request(0xF3, transfer_details(1, 0, len(aiding), "Updating aiding data"), 0)
        for offset in range(0, len(aiding), CHUNK):
            link.send(0xFD, aiding[offset:offset + CHUNK])

    size = struct.unpack("<I", link.request(0x20)[:4])[0]
    link.request(0xF3, transfer_details(1, 1, size, "Downloading logs"), 0)
    link.request(0x21)
    log = b""
    while len(log) < size:
        log += link.expect(0xFD)
    path = os.path.join(args.out, "log-%d.bin" % number)
    with open(path, "wb") as f:
        f.write(log)
    print("server: saved %d bytes to %s" % (len(log), path), flush=True)

    if args.app_update:
        link.request(0xF6, args.app_update.encode("ascii"), 0)
    link.request(0xF2, expected=1)
    link.request(0xF7, expected=2)

    if args.firmware and number == 1:
        link.send(0x12)
        print("server: reply 0x13 %s, waiting for the program to come back" % link.expect(0x13).hex(), flush=True)
    else:
        link.request(0xF4, expected=0)
    link.wait_for_close()


def main():
    parser = argparse.ArgumentParser(description="Sync server stand-in")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--tls", nargs=2, metavar=("CERT", "KEY"))
    parser.add_argument("--out", default=".")
    parser.add_argument("--aiding")
    parser.add_argument("--open-url")
    parser.add_argument("--app-update")
    parser.add_argument("--firmware", action="store_true")
    args = parser.parse_args()

    context = None
    if args.tls:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.tls[0], args.tls[1])

    listener = socket.create_server(("localhost", args.port), reuse_port=False)
    print("server: listening on localhost:%d%s" % (args.port, " (TLS)" if context else ""), flush=True)
    number = 0
    while True:
        conn, peer = listener.accept()
        number += 1
        print("server: connection %d from %s:%d" % (number, peer[0], peer[1]), flush=True)
        try:
            if context:
                conn = context.wrap_socket(conn, server_side=True)
            sync(Link(conn), args, number)
        except (OSError, ValueError, ConnectionError) as ex:
            print("server: connection %d ended: %s" % (number, ex), flush=True)
        finally:
            conn.close()


if __name__ == "__main__":
    main()
