/* ptyserial: LD_PRELOAD shim for the serial stand-ins of stubs/devices/ (fx3g_plc.py, ch340_line.py).
 * Build: gcc -shared -fPIC -O2 -o ptyserial.so ptyserial.c -ldl
 * Run:   LD_PRELOAD=/path/ptyserial.so mono BelreVex.exe
 * Mono's System.IO.Ports.SerialPort sets DTR/RTS with the modem-control ioctls (TIOCMGET/TIOCMSET/
 * TIOCMBIS/TIOCMBIC), which a pseudo-terminal refuses (ENOTTY), and checks the character framing it
 * set (e.g. 7 data bits, even parity), which a pty always reports as 8N1; so Open fails on a pty. For
 * a pty (/dev/pts/N) this shim answers the modem-control requests itself (the lines set are
 * remembered per descriptor; CTS, DSR and CD read as on) and tcgetattr reports the framing bits last
 * given to tcsetattr. Every other call, and every real serial port, goes to libc unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int lines[4096];
static tcflag_t framing[4096]; /* CSIZE|PARENB|PARODD|CSTOPB asked for, plus a 'set' flag */
#define FRAMING (CSIZE | PARENB | PARODD | CSTOPB)
#define FRAMING_SET 0x80000000u

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r != -1 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= 4096 || !is_pty(fd)) return r;
    int *bits = (int *)arg;
    switch (request) {
    case TIOCMGET: *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    default: return r;
    }
}

int tcsetattr(int fd, int optional_actions, const struct termios *t)
{
    static int (*real)(int, int, const struct termios *);
    if (!real) real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    if (!t || fd < 0 || fd >= 4096 || !is_pty(fd)) return real(fd, optional_actions, t);
    /* A pty keeps only 8N1, and glibc reports EINVAL when the framing read back differs. */
    struct termios copy = *t;
    copy.c_cflag = (copy.c_cflag & ~FRAMING) | CS8;
    int r = real(fd, optional_actions, &copy);
    if (r == 0) framing[fd] = (t->c_cflag & FRAMING) | FRAMING_SET;
    return r;
}

int tcgetattr(int fd, struct termios *t)
{
    static int (*real)(int, struct termios *);
    if (!real) real = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    int r = real(fd, t);
    if (r == 0 && t && fd >= 0 && fd < 4096 && (framing[fd] & FRAMING_SET) && is_pty(fd))
        t->c_cflag = (t->c_cflag & ~FRAMING) | (framing[fd] & FRAMING);
    return r;
}
