#!/usr/bin/env python3
"""Stand-in for the Altazo serial IO master: links a pseudo-terminal at PORT and speaks the controller's
protocol on it. Its state is STATEFILE, two bytes: the input pins, then the outputs.
dN: the name; dV: the version byte; dG: the inputs inverted; [200, b] and [254, 253, 252, 0, b, 0]: new
outputs; a change of the inputs sends the inverted inputs by itself.
Usage: altazo_serial.py PORT STATEFILE"""
import os, select, signal, sys, tty

NAME = b"Altazo IO Master"
VERSION = 32
LENGTHS = {100: 2, 200: 2, 254: 6}  # command length by its first byte

port, state = sys.argv[1], sys.argv[2]
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))


def inputs():
    with open(state, "rb") as f:
        return f.read(1)[0]


def set_outputs(b):
    with open(state, "r+b") as f:
        f.seek(1)
        f.write(bytes([b]))


sent = inputs()
data = b""
try:
    while True:
        if select.select([master], [], [], 0.02)[0]:
            data += os.read(master, 64)
        while data:
            length = LENGTHS.get(data[0])
            if length is None:
                data = data[1:]
                continue
            if len(data) < length:
                break
            command, data = data[:length], data[length:]
            if command == b"dN":
                os.write(master, NAME)
            elif command == b"dV":
                os.write(master, bytes([VERSION]))
            elif command == b"dG":
                os.write(master, bytes([255 - inputs()]))
            elif command[0] == 200:
                set_outputs(command[1])
            elif command[:4] == bytes([254, 253, 252, 0]):
                set_outputs(command[4])
        now = inputs()
        if now != sent:
            sent = now
            os.write(master, bytes([255 - sent]))
finally:
    os.remove(port)
