/* Stand-in for a serial adapter's modem lines (DTR, RTS), loaded with LD_PRELOAD.
 * A pseudo-terminal has no modem lines, so Mono's SerialPort.Open fails on it with
 * "Inappropriate ioctl for device". Here those ioctls succeed on a terminal that lacks
 * them; every other call goes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, req, arg);
    if (rc < 0 && errno == ENOTTY &&
        (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}
