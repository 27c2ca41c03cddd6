#!/usr/bin/env python3
"""usage: fx3g_plc.py [--link PATH] [--ctl FILE] [Y6=1 | M20=0 | X0=1 | D100=5 ...]
Stand-in Mitsubishi FX3G on a serial line: opens a pseudo-terminal (printed as "puerto: /dev/pts/N";
with --link PATH a symlink of that name points at it) and answers the FX programming-port protocol:
ENQ -> ACK; STX cmd address ETX sum with cmd '0' read bytes, '1' write bytes, '7' force bit on,
'8' force bit off; replies STX hex-data ETX sum, ACK or NAK. Devices: X, Y (octal), M, S, D.
Commands (arguments or lines of the --ctl file): Y6=1, "pulse Y7 500". Client writes are printed."""
import os, sys, threading
from standin import log, split_args, watch_control, open_pty, usage

STX, ETX, ENQ, ACK, NAK = 2, 3, 5, 6, 0x15
mem = bytearray(0x8000)      # byte image addressed as in the read/write commands
lock = threading.Lock()
BYTE_BASE = {'S': 0x0000, 'X': 0x0080, 'Y': 0x00A0, 'M': 0x0100}
BIT_BASE = {'S': 0x0000, 'X': 0x0400, 'Y': 0x0500, 'M': 0x0800}


def bit_of(force_addr):
    """Force (bit) address -> (byte address, bit)."""
    for kind, base in (('M8', 0x0F00), ('M', 0x0800), ('Y', 0x0500), ('X', 0x0400), ('S', 0x0000)):
        if force_addr >= base:
            n = force_addr - base
            byte_base = 0x01E0 if kind == 'M8' else BYTE_BASE[kind]
            return byte_base + n // 8, n % 8


def locate(name):
    kind, num = name[0].upper(), name[1:]
    if kind == 'D':
        return 0x1000 + 2 * int(num), None
    n = int(num, 8) if kind in 'XY' else int(num)
    if kind == 'M' and n >= 8000:
        return 0x01E0 + (n - 8000) // 8, (n - 8000) % 8
    return BYTE_BASE[kind] + n // 8, n % 8


def put(name, value):
    addr, bit = locate(name)
    with lock:
        if bit is None:  # D register, little-endian word
            mem[addr:addr + 2] = (value & 0xFFFF).to_bytes(2, 'little')
        elif value:
            mem[addr] |= 1 << bit
        else:
            mem[addr] &= ~(1 << bit) & 0xFF
    log('estado', name, '=', value)


def command(line):
    parts = line.replace('=', ' ').split()
    if parts[0] == 'pulse':
        put(parts[1], 1)
        threading.Timer((int(parts[2]) if len(parts) > 2 else 500) / 1000.0, put, [parts[1], 0]).start()
    else:
        put(parts[0], int(parts[1], 0))


def checksum(text):
    return ('%02X' % (sum(text.encode('ascii')) & 0xFF)).encode('ascii')


def answer(frame):
    """frame: cmd..ETX (without STX) plus two sum characters."""
    body, got = frame[:-2], frame[-2:]
    if checksum(body.decode('ascii')) != got.upper():
        return bytes([NAK])
    cmd, data = chr(body[0]), body[1:-1].decode('ascii')
    with lock:
        if cmd == '0':
            addr, n = int(data[:4], 16), int(data[4:6], 16)
            text = mem[addr:addr + n].hex().upper()
            return bytes([STX]) + text.encode('ascii') + bytes([ETX]) + checksum(text + chr(ETX))
        if cmd == '1':
            addr, n = int(data[:4], 16), int(data[4:6], 16)
            mem[addr:addr + n] = bytes.fromhex(data[6:6 + 2 * n])
            log('cliente escribe %d bytes en %04X: %s' % (n, addr, data[6:6 + 2 * n]))
            return bytes([ACK])
        if cmd in '78':
            force = int(data[2:4] + data[0:2], 16)  # sent low byte first
            addr, bit = bit_of(force)
            if cmd == '7':
                mem[addr] |= 1 << bit
            else:
                mem[addr] &= ~(1 << bit) & 0xFF
            log('cliente fuerza bit %04X (byte %04X bit %d) = %s' % (force, addr, bit, 'ON' if cmd == '7' else 'OFF'))
            return bytes([ACK])
    return bytes([NAK])


if __name__ == '__main__':
    pos, opts = split_args(sys.argv[1:])
    if any(a in ('-h', '--help') for a in pos):
        usage(__doc__)
    for item in pos:
        command(item)
    watch_control(opts.get('ctl'), command)
    master, path = open_pty(opts.get('link'))
    log('FX3G en puerto serie, puerto:', path, ('(enlace %s)' % opts['link']) if 'link' in opts else '')
    buf = bytearray()
    while True:
        try:
            chunk = os.read(master, 256)
        except OSError:
            continue
        for b in chunk:
            b &= 0x7F  # 7 data bits
            if not buf:
                if b == ENQ:
                    os.write(master, bytes([ACK]))
                elif b == STX:
                    buf.append(b)
                continue
            buf.append(b)
            # a frame ends two characters after ETX
            if len(buf) >= 4 and buf[-3] == ETX:
                os.write(master, answer(bytes(buf[1:])))
                buf.clear()
            elif len(buf) > 600:
                buf.clear()
