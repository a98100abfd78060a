/* Stand-in for a serial port's modem lines (DTR, RTS, ...), loaded with LD_PRELOAD: a pseudo-terminal
   refuses the modem-line ioctls that Mono's SerialPort.Open makes; this answers them from a word of its own. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!realIoctl) realIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = realIoctl(fd, request, arg);
    if (result == 0 || errno != ENOTTY) return result;
    switch (request)
    {
    case TIOCMGET: *(int *)arg = modemLines; return 0;
    case TIOCMSET: modemLines = *(int *)arg; return 0;
    case TIOCMBIS: modemLines |= *(int *)arg; return 0;
    case TIOCMBIC: modemLines &= ~*(int *)arg; return 0;
    }
    return result;
}
