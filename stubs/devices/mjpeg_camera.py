#!/usr/bin/env python3
"""usage: mjpeg_camera.py PORT IMAGE.jpg [--fps 10]
Stand-in network camera on 127.0.0.1:PORT serving the JPEG file IMAGE as a live stream (re-read when
the file changes): any GET answers multipart/x-mixed-replace MJPEG over HTTP, and a GET asking
"Upgrade: websocket" gets a WebSocket that carries one binary message per frame."""
import base64, hashlib, os, socketserver, struct, sys, time
from standin import log, split_args, usage

WS_GUID = '258EAFA5-E914-47DA-95CA-C5AB0DC85B11'


class Frames:
    def __init__(self, path):
        self.path, self.stamp, self.data = path, None, b''

    def current(self):
        st = os.stat(self.path).st_mtime
        if st != self.stamp:
            with open(self.path, 'rb') as f:
                data = f.read()
            if data[:2] == b'\xff\xd8':
                self.data, self.stamp = data, st
        return self.data


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        request = self.rfile.readline().decode('latin-1').strip()
        headers = {}
        while True:
            line = self.rfile.readline().decode('latin-1').strip()
            if not line:
                break
            k, _, v = line.partition(':')
            headers[k.strip().lower()] = v.strip()
        log('cliente', self.client_address, request, '(websocket)' if 'websocket' in headers.get('upgrade', '').lower() else '')
        frames, delay = Frames(IMAGE), 1.0 / FPS
        try:
            if 'websocket' in headers.get('upgrade', '').lower():
                accept = base64.b64encode(hashlib.sha1((headers.get('sec-websocket-key', '') + WS_GUID).encode()).digest()).decode()
                self.wfile.write(('HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n'
                                  'Sec-WebSocket-Accept: %s\r\n\r\n' % accept).encode())
                while True:
                    jpg = frames.current()
                    n = len(jpg)
                    head = b'\x82' + (bytes([n]) if n < 126 else b'\x7e' + struct.pack('>H', n) if n < 65536 else b'\x7f' + struct.pack('>Q', n))
                    self.wfile.write(head + jpg)
                    self.wfile.flush()
                    time.sleep(delay)
            else:
                self.wfile.write(b'HTTP/1.0 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n')
                while True:
                    jpg = frames.current()
                    self.wfile.write(b'--frame\r\nContent-Type: image/jpeg\r\nContent-Length: %d\r\n\r\n' % len(jpg) + jpg + b'\r\n')
                    self.wfile.flush()
                    time.sleep(delay)
        except (BrokenPipeError, ConnectionResetError):
            log('cliente desconectado', self.client_address)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    pos, opts = split_args(sys.argv[1:])
    if len(pos) != 2:
        usage(__doc__)
    IMAGE, FPS = pos[1], float(opts.get('fps', '10'))
    Frames(IMAGE).current()
    srv = Server(('127.0.0.1', int(pos[0])), Handler)
    log('camara MJPEG en http://127.0.0.1:%s/ (%s)' % (pos[0], IMAGE))
    srv.serve_forever()
