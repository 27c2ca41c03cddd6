#!/usr/bin/env python3
"""usage: zebra_printer.py PORT [--host 127.0.0.1] [--ctl FILE] [ribbon_out=1 paper_out=1 paused=1 head_open=1 ...]
Stand-in Zebra label printer on HOST:PORT (default 127.0.0.1; another loopback address lets a test own
the fixed port) (9100 on a real one). Answers ~HS (three STX..ETX
status strings; paper out and pause in the first, head up and ribbon out in the second), ~HQES
(error/warning flags) and SGD `! U1 getvar "name"` (device.status, ezpl.print_method, ribbon.status,
media.status, head.latch, other names from the state). ZPL formats (^XA...^XZ) are counted and
printed. Commands (arguments or lines of the --ctl file): ribbon_out=1, paper_out=0, paused=1,
head_open=0."""
import re, socketserver, sys, threading
from standin import log, split_args, watch_control, usage

state = {'ribbon_out': 0, 'paper_out': 0, 'paused': 0, 'head_open': 0}
labels = [0]
lock = threading.Lock()
GETVAR = re.compile(rb'!\s*U1\s+getvar\s+"([^"]+)"', re.I)


def command(line):
    k, _, v = line.replace(' ', '').partition('=')
    with lock:
        state[k] = int(v or '1')
    log('estado', k, '=', state[k])


def host_status():
    s = state
    return (b'\x02030,%d,%d,1245,000,0,0,0,000,0,0,0\x03\r\n' % (s['paper_out'], s['paused'])
            + b'\x02001,0,%d,%d,1,2,6,0,00000000,1,000\x03\r\n' % (s['head_open'], s['ribbon_out'])
            + b'\x021234,0\x03\r\n')


def error_status():
    s = state
    errors = (1 if s['paper_out'] else 0) | (2 if s['ribbon_out'] else 0) | (4 if s['head_open'] else 0)
    return (b'\x02\r\n  PRINTER STATUS\r\n   ERRORS:         %d 00000000 %08X\r\n   WARNINGS:       0 00000000 00000000\r\n\x03\r\n'
            % (1 if errors else 0, errors))


def getvar(name):
    s = state
    values = {
        'device.status': 'paused' if s['paused'] else 'ready',
        'ezpl.print_method': 'thermal trans',
        'ribbon.status': 'out' if s['ribbon_out'] else 'ok',
        'media.status': 'out' if s['paper_out'] else 'ok',
        'head.latch': 'open' if s['head_open'] else 'ok',
    }
    return ('"%s"\r\n' % values.get(name, s.get(name, '?'))).encode()


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        buf = b''
        while True:
            data = self.request.recv(4096)
            if not data:
                break
            buf += data
            with lock:
                out = b''
                if b'~HQES' in buf.upper():
                    out += error_status()
                elif b'~HS' in buf.upper():
                    out += host_status()
                for m in GETVAR.finditer(buf):
                    out += getvar(m.group(1).decode('ascii', 'replace'))
                jobs = len(re.findall(rb'\^XZ', buf, re.I))
                labels[0] += jobs
            if jobs:
                log('formato(s) ZPL recibido(s): %d (total %d)' % (jobs, labels[0]))
            if out:
                self.request.sendall(out)
                log('respuesta a', buf.strip()[:60])
            if out or jobs or b'\n' in buf:
                buf = b''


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
    log('Zebra en %s:%s' % (host, pos[0]))
    srv.serve_forever()
