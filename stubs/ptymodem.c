/*
 * Stand-in for the modem lines of a real serial port, for a register stand-in on a
 * pseudo-terminal. Mono's SerialPort sets DTR through TIOCMBIS/TIOCMBIC, and a
 * pseudo-terminal refuses those ioctls with ENOTTY. Preloaded (LD_PRELOAD), this library
 * answers the modem-line requests that fail so, keeping the lines of each descriptor as a
 * port would: DTR and RTS as set, CTS, DSR and CD as raised by a connected device.
 * Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_FD 1024

static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || arg == NULL)
        return rc;

    switch (request) {
    case TIOCMGET:
        *(int *)arg = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
        lines[fd] = *(int *)arg;
        return 0;
    case TIOCMBIS:
        lines[fd] |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        lines[fd] &= ~*(int *)arg;
        return 0;
    }
    return rc;
}
