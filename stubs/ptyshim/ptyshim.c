/*
 * Stand-in for a serial adapter's driver: an LD_PRELOAD shim that lets Mono's SerialPort open a
 * pseudo-terminal. A pty answers the modem-control and serial-info ioctls with ENOTTY, which
 * SerialPort.Open treats as an error; here those calls succeed on any fd that is a terminal,
 * reporting the modem lines as set and a base clock high enough for custom baud rates.
 * A pty carries no parity and drops PARENB; glibc's tcsetattr then answers EINVAL, so a port
 * opened with parity could be opened once only. Such a call is retried here without parity.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
#include <termios.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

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
    if (rc == 0 || (errno != ENOTTY && errno != EINVAL) || !isatty(fd))
        return rc;

    switch (request) {
    case TIOCMGET:
        *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET: case TIOCMBIS: case TIOCMBIC: case TIOCSSERIAL:
        return 0;
    case TIOCGSERIAL:
        memset(arg, 0, sizeof(struct serial_struct));
        ((struct serial_struct *)arg)->baud_base = 64000000;
        return 0;
    }
    return rc;
}

int tcsetattr(int fd, int actions, const struct termios *termios)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios without_parity;
    int rc;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");

    rc = real_tcsetattr(fd, actions, termios);
    if (rc == 0 || errno != EINVAL || !(termios->c_cflag & PARENB) || !isatty(fd))
        return rc;

    without_parity = *termios;
    without_parity.c_cflag &= ~PARENB;
    return real_tcsetattr(fd, actions, &without_parity);
}
