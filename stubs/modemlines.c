/* Stand-in for a serial device's modem lines (DTR, RTS, CTS, ...), preloaded with LD_PRELOAD.
 * Mono's SerialPort.Open sets DTR and RTS through ioctl, which the pseudo-terminal of
 * device.sh refuses with ENOTTY. Where that happens for TIOCMGET, TIOCMSET, TIOCMBIS or
 * TIOCMBIC, the lines are kept here instead and the call succeeds; every other call is the real one. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	int *arg = va_arg(args, int *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY)
	{
		switch (request)
		{
		case TIOCMGET: *arg = lines; return 0;
		case TIOCMSET: lines = *arg; return 0;
		case TIOCMBIS: lines |= *arg; return 0;
		case TIOCMBIC: lines &= ~*arg; return 0;
		}
	}
	return result;
}
