/* STAND-IN: LD_PRELOAD shim for the serial port stand-in (a pty pair made by socat).
 * A pty has no modem lines, so the ioctls Mono's SerialPort uses for DTR/RTS fail with ENOTTY.
 * Where the real ioctl fails that way on a terminal, this keeps the lines per descriptor and reports
 * CTS/DSR/CD as set. Everything else goes to the real ioctl.
 * A pty passes written bytes on only when the other end reads them, so flushing its output (as
 * SerialPort.DiscardOutBuffer does before each write) would drop bytes a serial line has sent
 * already: on a pty, output counts as sent and only input is flushed.
 * Build: gcc -shared -fPIC -o libptymodem.so ptymodem.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int lines[1024];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int ret, *p;
    struct termios t;

    va_start(ap, req);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real(fd, req, arg);
    if (ret == 0 || errno != ENOTTY || fd < 0 || fd >= 1024 || real(fd, TCGETS, &t) != 0)
        return ret;
    p = (int *)arg;
    switch (req) {
    case TIOCMGET: *p = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
    case TIOCMSET: lines[fd] = *p; return 0;
    case TIOCMBIS: lines[fd] |= *p; return 0;
    case TIOCMBIC: lines[fd] &= ~*p; return 0;
    }
    return ret;
}

int tcflush(int fd, int queue)
{
    static int (*real)(int, int);
    struct stat st;

    if (!real)
        real = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    if (queue != TCIFLUSH && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143)   /* pty slaves */
        return queue == TCOFLUSH ? 0 : real(fd, TCIFLUSH);
    return real(fd, queue);
}
