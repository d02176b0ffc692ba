/*
 * Stand-in for the modem control lines of a real serial port, for tests on a pty pair (socat).
 * A pty has no modem lines, so TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail there with ENOTTY or
 * EINVAL, and setting SerialPort.DtrEnable/RtsEnable throws. Loaded with LD_PRELOAD, this library
 * passes every ioctl on to the C library and, when one of those four fails on a terminal, keeps
 * the line bits for that descriptor itself and reports success.
 *
 * Build: gcc -shared -fPIC -O2 -o ptyioctl.so ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result, saved_errno;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    saved_errno = errno;
    if (result == -1 && (saved_errno == ENOTTY || saved_errno == EINVAL) && fd >= 0 && fd < MAX_FD && isatty(fd))
    {
        int *bits = (int *)arg;
        switch (request)
        {
        case TIOCMGET: *bits = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *bits; return 0;
        case TIOCMBIS: lines[fd] |= *bits; return 0;
        case TIOCMBIC: lines[fd] &= ~*bits; return 0;
        }
    }
    errno = saved_errno;
    return result;
}
