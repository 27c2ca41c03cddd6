"""Shared helpers for the device stand-ins in stubs/devices/ (standard library only).

Control file: a stand-in started with --ctl FILE polls FILE; when it exists it is renamed, its lines
are handed to the stand-in as commands and it is removed, so `echo "M2.0=1" >> FILE` drives a run.
The same commands may be given as extra command-line arguments (applied at start)."""
import os, sys, threading, time


_print_lock = threading.Lock()


def log(*parts):
    with _print_lock:
        print(time.strftime('%H:%M:%S'), *parts, flush=True)


def split_args(argv):
    """Returns (positional, options) where options holds --name VALUE pairs."""
    pos, opts, i = [], {}, 0
    while i < len(argv):
        a = argv[i]
        if a.startswith('--') and i + 1 < len(argv):
            opts[a[2:]] = argv[i + 1]; i += 2
        else:
            pos.append(a); i += 1
    return pos, opts


def watch_control(path, handle):
    """Background thread: applies each line of the control file `path` through handle(line)."""
    if not path:
        return

    def loop():
        work = path + '.work'
        while True:
            try:
                os.replace(path, work)
                with open(work, encoding='utf-8') as f:
                    lines = f.read().splitlines()
                os.remove(work)
                for line in lines:
                    line = line.strip()
                    if line and not line.startswith('#'):
                        try:
                            handle(line)
                        except Exception as e:  # a bad command must not stop the device
                            log('comando no valido:', line, '-', e)
            except FileNotFoundError:
                pass
            time.sleep(0.1)

    threading.Thread(target=loop, daemon=True).start()


def open_pty(link=None):
    """Opens a pseudo-terminal in raw mode; returns (master_fd, slave_path). The slave stays open
    here so a client can close and reopen it. With link, a symlink of that name points at it."""
    import pty, tty
    master, slave = pty.openpty()
    tty.setraw(slave)
    path = os.ttyname(slave)
    if link:
        try:
            os.remove(link)
        except FileNotFoundError:
            pass
        os.symlink(path, link)
    open_pty.keep = slave
    return master, path


def usage(doc):
    sys.stderr.write(doc.strip().splitlines()[0] + '\n')
    sys.exit(2)
