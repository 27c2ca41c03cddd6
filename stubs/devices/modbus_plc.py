#!/usr/bin/env python3
"""usage: modbus_plc.py PORT [--host 127.0.0.1] [--ctl FILE] [hrN=V | coilN=0/1] ...
Stand-in Modbus TCP PLC on HOST:PORT (default 127.0.0.1; another loopback address such as 127.0.0.5 lets a test own the fixed port) (any unit id): holding registers and coils, read with
functions 1/2 (coils), 3/4 (registers) and written with 5/6/15/16. Commands (arguments or lines of
the --ctl file): hr10=1, coil2049=1, "pulse coil2049 300" (1 for 300 ms, then 0). Client writes are
printed."""
import socketserver, struct, sys, threading, time
from standin import log, split_args, watch_control, usage

hr, coils = {}, {}
lock = threading.Lock()


def command(line):
    parts = line.replace('=', ' ').split()
    if parts[0] == 'pulse':
        name, ms = parts[1], int(parts[2]) if len(parts) > 2 else 500
        command(name + '=1'); log('pulso', name, ms, 'ms')
        threading.Timer(ms / 1000.0, command, [name + '=0']).start()
        return
    name, value = parts[0].lower(), int(parts[1], 0)
    with lock:
        if name.startswith('hr'):
            hr[int(name[2:])] = value & 0xFFFF
        elif name.startswith('coil'):
            coils[int(name[4:])] = 1 if value else 0
        else:
            raise ValueError('use hrN=V o coilN=0/1')
    log('estado', name, '=', value)


def answer(pdu):
    fc = pdu[0]
    with lock:
        if fc in (1, 2, 3, 4):
            start, qty = struct.unpack('>HH', pdu[1:5])
            if fc in (1, 2):
                data = bytearray((qty + 7) // 8)
                for i in range(qty):
                    if coils.get(start + i):
                        data[i // 8] |= 1 << (i % 8)
                return bytes([fc, len(data)]) + bytes(data)
            regs = b''.join(struct.pack('>H', hr.get(start + i, 0)) for i in range(qty))
            return bytes([fc, len(regs)]) + regs
        if fc == 5:
            addr, val = struct.unpack('>HH', pdu[1:5])
            coils[addr] = 1 if val == 0xFF00 else 0
            log('cliente escribe coil%d=%d' % (addr, coils[addr]))
            return pdu[:5]
        if fc == 6:
            addr, val = struct.unpack('>HH', pdu[1:5])
            hr[addr] = val
            log('cliente escribe hr%d=%d' % (addr, val))
            return pdu[:5]
        if fc == 15:
            start, qty = struct.unpack('>HH', pdu[1:5])
            for i in range(qty):
                coils[start + i] = (pdu[6 + i // 8] >> (i % 8)) & 1
            log('cliente escribe coils', start, pdu[6:6 + (qty + 7) // 8].hex())
            return pdu[:5]
        if fc == 16:
            start, qty = struct.unpack('>HH', pdu[1:5])
            for i in range(qty):
                hr[start + i] = struct.unpack('>H', pdu[6 + 2 * i:8 + 2 * i])[0]
            log('cliente escribe hr', start, [hr[start + i] for i in range(qty)])
            return pdu[:5]
    return bytes([fc | 0x80, 1])  # illegal function


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        log('cliente conectado', self.client_address)
        f = self.request.makefile('rb')
        while True:
            head = f.read(7)
            if len(head) < 7:
                break
            tid, proto, length, unit = struct.unpack('>HHHB', head)
            pdu = f.read(length - 1)
            reply = answer(pdu)
            self.request.sendall(struct.pack('>HHHB', tid, 0, len(reply) + 1, unit) + reply)
        log('cliente desconectado', self.client_address)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    pos, opts = split_args(sys.argv[1:])
    if not pos:
        usage(__doc__)
    for item in pos[1:]:
        command(item)
    watch_control(opts.get('ctl'), command)
    host = opts.get('host', '127.0.0.1')
    srv = Server((host, int(pos[0])), Handler)
    log('PLC Modbus TCP en %s:%s' % (host, pos[0]))
    srv.serve_forever()
