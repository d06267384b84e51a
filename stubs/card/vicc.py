#!/usr/bin/python3
# Stand-in for the smart card in the reader: a small virtual card that connects to Debian's vsmartcard-vpcd
# reader driver (pcscd) and answers what the project's code sends over PC/SC: the ATR, SELECT of the
# master file 3F00 and of EF 2F02, READ BINARY of 2F02 (the chip id, UserSCardPCSCRaw.GetChipId); every other
# command gets the status word a card gives (6D00 unknown instruction, 6A82 file not found, ...).
# vpcd protocol: 2-byte big-endian length + payload; a 1-byte payload is a control message
# (0 power off, 1 power on, 2 reset, 4 ATR request), anything else is a command APDU.
import argparse
import socket
import struct
import time

# ATR of an a.sign premium ACOS-ID v4.1 card (Card.ACOSID_ATR_V41), matching the token model the
# stand-in PKCS#11 module presents
ATR = bytes.fromhex("3BDF97008131FE468031905241046405040" "1AC73D622C0F9")


class Card:
    def __init__(self, chip_id):
        self.files = {0x3F00: None, 0x2F02: chip_id}  # MF (a DF) and the EF holding the chip id
        self.current = None

    def apdu(self, cmd):
        if len(cmd) < 4:
            return b"\x67\x00"
        cla, ins, p1, p2 = cmd[:4]
        if cla & 0x80:
            return b"\x6E\x00"
        if ins == 0xA4:
            return self.select(cmd, p1, p2)
        if ins == 0xB0:
            return self.read_binary(cmd, p1, p2)
        return b"\x6D\x00"

    def select(self, cmd, p1, p2):
        if p1 != 0x00 or len(cmd) < 7 or cmd[4] != 2:
            return b"\x6A\x86"
        fid = int.from_bytes(cmd[5:7], "big")
        if fid not in self.files:
            return b"\x6A\x82"
        self.current = fid
        return b"\x90\x00"

    def read_binary(self, cmd, p1, p2):
        data = self.files.get(self.current)
        if data is None:
            return b"\x69\x86"
        if p1 & 0x80:
            return b"\x6A\x81"
        offset = (p1 << 8) | p2
        if offset > len(data):
            return b"\x6B\x00"
        le = cmd[4] if len(cmd) == 5 else 0
        chunk = data[offset:offset + (le or 256)]
        return chunk + (b"\x90\x00" if le == 0 or len(chunk) == le else b"\x62\x82")


def recv_exact(sock, n):
    buf = b""
    while len(buf) < n:
        part = sock.recv(n - len(buf))
        if not part:
            raise ConnectionError("vpcd closed the connection")
        buf += part
    return buf


def serve(sock, card):
    while True:
        (length,) = struct.unpack(">H", recv_exact(sock, 2))
        msg = recv_exact(sock, length)
        if length == 1:
            if msg[0] == 4:
                answer = ATR
            else:
                card.current = None  # power off / on / reset
                continue
        else:
            answer = card.apdu(msg)
        sock.sendall(struct.pack(">H", len(answer)) + answer)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=35963, help="vpcd port (35963 = reader 00, 35964 = reader 01)")
    ap.add_argument("--chip-id", required=True, help="content of EF 2F02 as hex")
    args = ap.parse_args()
    card = Card(bytes.fromhex(args.chip_id))
    while True:
        try:
            with socket.create_connection(("127.0.0.1", args.port)) as sock:
                serve(sock, card)
        except OSError:
            time.sleep(1)  # pcscd not (yet) there or restarted: insert the card again


if __name__ == "__main__":
    main()
