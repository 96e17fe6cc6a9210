/* Preload library for Mono's SerialPort on a pseudo-terminal (the device stand-in's port).
 * This kernel answers the modem-signal ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) on a pty
 * with ENOTTY, and Mono then refuses to open the port. Here those calls succeed on a pty with no
 * signals set, and do nothing else; every other ioctl goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o ptymodem.so ptymodem.c -ldl; run: LD_PRELOAD=./ptymodem.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
