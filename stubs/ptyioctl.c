/* Stand-in for the modem-control lines of a serial port. A pseudo-terminal has none, so Mono's
   SerialPort.Open fails there when it sets DTR and RTS. Preloaded with LD_PRELOAD, this wraps
   ioctl: only TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC that fail with ENOTTY answer success
   (TIOCMGET: no lines set); everything else is the real call. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
