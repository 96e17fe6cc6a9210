#!/usr/bin/env python3
"""Device stand-in: the USB serial device that the updater writes, which this machine lacks.

It opens a pseudo-terminal, links its slave side as COM<n> in the working directory (Mono opens a
port name as a path relative to it) and adds its PnP line to Win32_PnPEntity.txt there, which the
System.Management stand-in reads. It answers the updater's commands, checks and stores what is
written under --store (by partition name or device path), and takes the versions that the Update
Target named once the update is finished. On SIGTERM or SIGINT it unplugs: both are removed.
"""
import argparse
import os
import select
import signal
import sys
import tty
import zlib

PNP_TABLE = "Win32_PnPEntity.txt"
HEADER_SIZE = 128


class Device:
    def __init__(self, fd, board, versions, store):
        self.fd = fd
        self.board = board
        self.versions = versions
        self.store = store
        self.target_versions = {}
        self.partition = None
        self.receiving = None
        self.buffer = b""

    def reply(self, text):
        os.write(self.fd, (text + "\n").encode("ascii"))

    def run(self):
        while True:
            select.select([self.fd], [], [])
            self.buffer += os.read(self.fd, 65536)
            while self.step():
                pass

    def step(self):
        if self.receiving:
            name, size, crc = self.receiving
            if len(self.buffer) < size:
                return False
            data, self.buffer = self.buffer[:size], self.buffer[size:]
            self.receiving = None
            self.write(name, data, crc)
            return True
        if b"\n" not in self.buffer:
            return False
        line, self.buffer = self.buffer.split(b"\n", 1)
        self.command(line.decode("ascii", "replace").strip())
        return True

    def command(self, line):
        name, _, argument = line.partition(":")
        if line == "Board ID Request":
            self.reply("Board ID Reply:%d" % self.board)
        elif line == "Version Request":
            self.reply("Version Reply:" + "_".join(key + self.versions[key] for key in ("BOOT1", "BOOT2", "SYSTEM")))
        elif line == "Update Start":
            self.reply("Update Start Ack")
        elif name == "Update Target":
            self.target_versions = parse_versions(argument.partition(",")[2])
            self.reply("Update Target Ack")
        elif name == "Update Info":
            self.partition = parse_file_info(argument)
            self.reply("Update Info Ack")
        elif line == "Erase Start":
            if self.partition is None:
                self.reply("Erase Error")
                return
            self.receiving, self.partition = self.partition, None
            self.reply("Erase Start Ack")
        elif name == "Update User File":
            self.receiving = parse_file_info(argument)
            self.reply("Update User File Ack")
        elif line == "Update Finished":
            self.versions.update(self.target_versions)
            self.target_versions = {}
            self.reply("Update Finished Ack")
        else:
            self.reply("Unknown Command Error")

    def write(self, name, data, crc):
        if zlib.crc32(data[HEADER_SIZE:]) != crc:
            self.reply("Write Error")
            return
        path = os.path.join(self.store, name.lstrip("/"))
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as stored:
            stored.write(data)
        self.reply("Write Completed")


def parse_versions(text):
    # "BOOT1<v>_BOOT2<v>_SYSTEM<v>", any of the three left out.
    versions = {}
    for token in text.split("_"):
        for key in ("BOOT1", "BOOT2", "SYSTEM"):
            if token.startswith(key):
                versions[key] = token[len(key):]
    return versions


def parse_file_info(text):
    # "<partition or path>,<size>,<CRC-32 in hex>"
    name, size, crc = text.rsplit(",", 2)
    return name, int(size), int(crc, 16)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--board", type=int, default=7, help="board ID the device reports")
    parser.add_argument("--boot1", default="1.0", help="BOOT1 version before the update")
    parser.add_argument("--boot2", default="1.0", help="BOOT2 version before the update")
    parser.add_argument("--system", default="1.0", help="SYSTEM version before the update")
    parser.add_argument("--com", type=int, default=7, help="port number n of COM<n>")
    parser.add_argument("--store", default="device", help="folder that receives what is written")
    args = parser.parse_args()

    port = "COM%d" % args.com
    entry = "USB\\VID_1686&PID_095F\\%d\tUSB Serial Device (%s)\n" % (args.com, port)
    master, slave = os.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), port)
    with open(PNP_TABLE, "a") as table:
        table.write(entry)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("%s plugged in" % port, flush=True)
    try:
        versions = {"BOOT1": args.boot1, "BOOT2": args.boot2, "SYSTEM": args.system}
        Device(master, args.board, versions, args.store).run()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(port)
        with open(PNP_TABLE) as table:
            entries = [line for line in table if line != entry]
        with open(PNP_TABLE, "w") as table:
            table.writelines(entries)
        if not entries:
            os.remove(PNP_TABLE)


if __name__ == "__main__":
    main()
