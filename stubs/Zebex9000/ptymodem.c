/* Part of the Zebex 9000 stand-in: gives a pseudo-terminal the modem lines that the device's USB
   virtual COM port has. Mono's SerialPort sets DTR and RTS when it opens a port; on a pty those
   ioctls fail with ENOTTY. Loaded with LD_PRELOAD, this keeps the lines' state instead. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY)
    {
        switch (request)
        {
            case TIOCMGET: *(int *)arg = lines; return 0;
            case TIOCMSET: lines = *(int *)arg; return 0;
            case TIOCMBIS: lines |= *(int *)arg; return 0;
            case TIOCMBIC: lines &= ~*(int *)arg; return 0;
        }
    }
    return ret;
}
