/*
 * ptyshim - a stand-in for the modem lines of a real serial port, preloaded (LD_PRELOAD)
 * into the process that opens a pseudo serial port made by socat.
 * Mono's SerialPort.Open sets RTS with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a
 * pseudo-terminal refuses with ENOTTY. For those four ioctls this answers as a serial
 * port with no modem lines set (TIOCMGET reports 0, the others succeed).
 * A pseudo-terminal also drops the parity bit silently, and glibc's tcsetattr then reports
 * EINVAL when nothing else changed (a port opened again with Parity.Even): when the
 * terminal took every other setting, tcsetattr succeeds as on a serial port.
 * Every other call passes through unchanged.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}

int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios now;
    int rc;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    rc = real_tcsetattr(fd, action, t);
    if (rc == -1 && errno == EINVAL && tcgetattr(fd, &now) == 0 &&
        now.c_iflag == t->c_iflag && now.c_oflag == t->c_oflag && now.c_lflag == t->c_lflag &&
        (now.c_cflag & ~(PARENB | PARODD)) == (t->c_cflag & ~(PARENB | PARODD)))
        return 0;
    return rc;
}
