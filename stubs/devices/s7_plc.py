#!/usr/bin/env python3
"""usage: s7_plc.py PORT [--host 127.0.0.1] [--ctl FILE] [M2.0=1 | MB2=5 | MW4=1 | MD10=123 | DB1.DBW0=7 ...]
Stand-in Siemens S7 PLC (S7-300/1200/200 SMART alike) speaking ISO-on-TCP (RFC 1006, COTP) and
S7comm on HOST:PORT (default 127.0.0.1; another loopback address such as 127.0.0.5 lets a test own the fixed port) (102 on a real PLC): setup communication, read var and write var on the
marks M (area 0x83), inputs I, outputs Q and data blocks. Commands (arguments or lines of the --ctl
file): M20.0=1, MB2=5, MD10=123, "pulse M2.0 500" (1 for 500 ms, then 0), "incr MD10" (+1).
Client writes are printed with the new value of each byte written."""
import re, socketserver, struct, sys, threading
from standin import log, split_args, watch_control, usage

SIZE = 65536
areas = {0x81: bytearray(SIZE), 0x82: bytearray(SIZE), 0x83: bytearray(SIZE)}
dbs = {}
lock = threading.Lock()
ADDR = re.compile(r'^(?:DB(\d+)\.DB([XBWD])|([MIEQA])([BWD]?))(\d+)(?:\.([0-7]))?$', re.I)


def memory(area, db):
    if area == 0x84:
        return dbs.setdefault(db, bytearray(SIZE))
    return areas.get(area)


def locate(name):
    m = ADDR.match(name.strip())
    if not m:
        raise ValueError('direccion no valida: ' + name)
    db, dbt, a, t, byte, bit = m.groups()
    area = 0x84 if db else {'M': 0x83, 'I': 0x81, 'E': 0x81, 'Q': 0x82, 'A': 0x82}[a.upper()]
    t = (dbt or t or '').upper()
    size = 0 if (t == 'X' or (t == '' and bit is not None)) else {'B': 1, 'W': 2, 'D': 4}[t]
    return memory(area, int(db or 0)), int(byte), (int(bit) if bit is not None else None), size


def get(name):
    mem, byte, bit, size = locate(name)
    if size == 0:
        return (mem[byte] >> bit) & 1
    return int.from_bytes(mem[byte:byte + size], 'big')


def put(name, value):
    mem, byte, bit, size = locate(name)
    with lock:
        if size == 0:
            mem[byte] = (mem[byte] | (1 << bit)) if value else (mem[byte] & ~(1 << bit) & 0xFF)
        else:
            mem[byte:byte + size] = (value & ((1 << (8 * size)) - 1)).to_bytes(size, 'big')
    log('estado', name, '=', get(name))


def command(line):
    parts = line.replace('=', ' ').split()
    if parts[0] == 'pulse':
        ms = int(parts[2]) if len(parts) > 2 else 500
        put(parts[1], 1)
        threading.Timer(ms / 1000.0, put, [parts[1], 0]).start()
    elif parts[0] == 'incr':
        put(parts[1], get(parts[1]) + (int(parts[2], 0) if len(parts) > 2 else 1))
    else:
        put(parts[0], int(parts[1], 0))


def tpkt(payload):
    return struct.pack('>BBH', 3, 0, len(payload) + 4) + payload


def items(param, count):
    """Yields (transport, amount, db, area, bit_address) of each S7ANY item."""
    off = 2
    for _ in range(count):
        spec, length, syntax, ts, amount, db, area = struct.unpack('>BBBBHHB', param[off:off + 9])
        addr = int.from_bytes(param[off + 9:off + 12], 'big')
        yield ts, amount, db, area, addr
        off += 12


def job(pdu):
    """S7comm job (ROSCTR 1) -> ack data."""
    ref = pdu[4:6]
    plen, dlen = struct.unpack('>HH', pdu[6:10])
    param, data = pdu[10:10 + plen], pdu[10 + plen:10 + plen + dlen]
    fn = param[0]
    if fn == 0xF0:  # setup communication: 1 job each way, PDU 480
        rparam, rdata = bytes([0xF0, 0]) + param[2:6] + struct.pack('>H', min(480, struct.unpack('>H', param[6:8])[0])), b''
    elif fn == 0x04:  # read var
        out = b''
        its = list(items(param, param[1]))
        for i, (ts, amount, db, area, addr) in enumerate(its):
            mem = memory(area, db)
            n = amount * (2 if ts in (0x04, 0x1C, 0x1D) else 4 if ts in (0x06, 0x07, 0x08) else 1)
            if mem is None or (addr >> 3) + n > SIZE:
                item = bytes([0x0A, 0, 0, 0])
            elif ts == 0x01:  # bit
                item = bytes([0xFF, 0x03, 0, 1, (mem[addr >> 3] >> (addr & 7)) & 1])
            else:
                with lock:
                    item = bytes([0xFF, 0x04]) + struct.pack('>H', n * 8) + bytes(mem[addr >> 3:(addr >> 3) + n])
            out += item + (b'\0' if len(item) % 2 and i < len(its) - 1 else b'')  # even length but the last
        rparam, rdata = bytes([0x04, len(its)]), out
    elif fn == 0x05:  # write var
        its = list(items(param, param[1]))
        out, off = b'', 0
        for ts, amount, db, area, addr in its:
            dts, bits = data[off + 1], struct.unpack('>H', data[off + 2:off + 4])[0]
            n = 1 if dts == 0x03 else (bits + 7) // 8 if dts in (0x03, 0x04, 0x05) else bits
            value = data[off + 4:off + 4 + n]
            off += 4 + n + (n % 2)
            mem = memory(area, db)
            if mem is None or (addr >> 3) + n > SIZE:
                out += b'\x0A'
                continue
            with lock:
                if ts == 0x01:
                    b = addr >> 3
                    mem[b] = (mem[b] | (1 << (addr & 7))) if value[0] & 1 else (mem[b] & ~(1 << (addr & 7)) & 0xFF)
                    log('cliente escribe bit %d.%d area %02X = %d' % (b, addr & 7, area, value[0] & 1))
                else:
                    mem[addr >> 3:(addr >> 3) + n] = value
                    log('cliente escribe %d bytes en %d area %02X db %d: %s' % (n, addr >> 3, area, db, value.hex()))
            out += b'\xFF'
        rparam, rdata = bytes([0x05, len(its)]), out
    else:
        return bytes([0x32, 0x03, 0, 0]) + ref + struct.pack('>HH', 0, 0) + bytes([0x81, 0x04])
    return bytes([0x32, 0x03, 0, 0]) + ref + struct.pack('>HH', len(rparam), len(rdata)) + b'\0\0' + rparam + rdata


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        log('cliente conectado', self.client_address)
        f = self.request.makefile('rb')
        while True:
            head = f.read(4)
            if len(head) < 4:
                break
            body = f.read(struct.unpack('>H', head[2:4])[0] - 4)
            code = body[1] & 0xF0
            if code == 0xE0:  # connection request -> confirm, echoing the TSAP parameters
                src_ref = body[4:6]
                reply = bytes([0xD0]) + src_ref + b'\x00\x01\x00' + body[7:]
                self.request.sendall(tpkt(bytes([len(reply)]) + reply))
            elif code == 0xF0 and body[3] == 0x32:
                self.request.sendall(tpkt(b'\x02\xF0\x80' + job(body[3:])))
            else:
                break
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
    log('PLC S7 (ISO-on-TCP) en %s:%s' % (host, pos[0]))
    srv.serve_forever()
