/*
 * Stand-in for a serial adapter's driver: an LD_PRELOAD shim that lets Mono's SerialPort open a
 * pseudo-terminal. A pty answers the modem-control and serial-info ioctls with ENOTTY, which
 * SerialPort.Open treats as an error; here those calls succeed on any fd that is a terminal,
 * reporting the modem lines as set and a base clock high enough for custom baud rates.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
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
