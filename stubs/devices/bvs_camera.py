#!/usr/bin/env python3
"""usage: bvs_camera.py PORT [--host 127.0.0.1] [--ctl FILE] [--every SECONDS] [--qr "12345 AB1-C2-7"] [--program N]
Stand-in Balluff BVS code reader on HOST:PORT (default 127.0.0.1) (36701 on the real one). Telegrams are a
little-endian message id and user-data length followed by the user data. It answers CONNECT (0x0001)
with 01 00 02 00 02 00 and GET INSPECTION PROGRAM (0x0030) with 30 00 02 00 and the program number;
DISCONNECT (0x0002) closes. A result (0x0020: two status bytes, then the text) is sent to every
connected client for each line of the --ctl file (the line is the QR text), and every SECONDS with
--qr when --every is given."""
import socket, socketserver, struct, sys, threading, time
from standin import log, split_args, watch_control, usage

clients, lock = [], threading.Lock()


def telegram(mid, data=b''):
    return struct.pack('<HH', mid, len(data)) + data


def send_result(text):
    data = telegram(0x0020, b'\x01\x00' + text.encode('ascii', 'replace'))
    with lock:
        for c in list(clients):
            try:
                c.sendall(data)
            except OSError:
                clients.remove(c)
        n = len(clients)
    log('resultado enviado a %d cliente(s): %s' % (n, text))


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        log('cliente conectado', self.client_address)
        with lock:
            clients.append(self.request)
        f = self.request.makefile('rb')
        try:
            while True:
                head = f.read(4)
                if len(head) < 4:
                    break
                mid, length = struct.unpack('<HH', head)
                f.read(length)
                with lock:
                    if mid == 0x0001:
                        self.request.sendall(telegram(0x0001, b'\x02\x00'))
                    elif mid == 0x0030:
                        self.request.sendall(telegram(0x0030, struct.pack('<H', PROGRAM)))
                if mid == 0x0002:
                    break
        except OSError:
            pass
        finally:
            with lock:
                if self.request in clients:
                    clients.remove(self.request)
            log('cliente desconectado', self.client_address)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    pos, opts = split_args(sys.argv[1:])
    if not pos:
        usage(__doc__)
    PROGRAM = int(opts.get('program', '1'))
    watch_control(opts.get('ctl'), send_result)
    host = opts.get('host', '127.0.0.1')
    srv = Server((host, int(pos[0])), Handler)
    threading.Thread(target=srv.serve_forever, daemon=True).start()
    log('BVS en %s:%s' % (host, pos[0]))
    every = float(opts['every']) if 'every' in opts else None
    while True:
        time.sleep(every or 3600)
        if every:
            send_result(opts.get('qr', '12345 AB1-C2-7'))
