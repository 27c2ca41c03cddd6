#!/usr/bin/env python3
"""usage: ch340_line.py [--link PATH] [--ctl FILE] [--every SECONDS] [--text encendido]
Stand-in CH340 serial line (9600 baud) on a pseudo-terminal, printed as "puerto: /dev/pts/N" (with
--link PATH a symlink of that name points at it). Each line of the --ctl file (e.g. "encendido",
"aceptado") is sent as that text plus CR LF; with --every, --text (default "encendido") is sent every
SECONDS."""
import os, sys, threading, time
from standin import log, split_args, watch_control, open_pty, usage

if __name__ == '__main__':
    pos, opts = split_args(sys.argv[1:])
    if pos:
        usage(__doc__)
    master, path = open_pty(opts.get('link'))
    lock = threading.Lock()

    def send(text):
        with lock:
            os.write(master, (text + '\r\n').encode('ascii'))
        log('enviado:', text)

    watch_control(opts.get('ctl'), send)
    log('CH340 en puerto serie, puerto:', path, ('(enlace %s)' % opts['link']) if 'link' in opts else '')
    every = float(opts['every']) if 'every' in opts else None
    while True:
        if every:
            time.sleep(every)
            send(opts.get('text', 'encendido'))
        else:
            # Drain what the program writes so the pty buffer never fills.
            try:
                os.read(master, 1024)
            except OSError:
                time.sleep(0.2)
