/*
 * Stand-in for a real serial adapter's modem lines (LD_PRELOAD shim).
 * Mono's SerialPort reads and sets the modem lines (DTR, RTS, CTS...) with
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pseudo-terminal answers with
 * ENOTTY or EINVAL. For a terminal that refuses them, this shim keeps the line
 * states itself, so SPFlash's own serial code runs unchanged on a socat pty pair.
 * Every other ioctl goes to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	va_start(args, request);
	void *argument = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	int result = real_ioctl(fd, request, argument);
	if (result == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= 1024 || !isatty(fd))
		return result;

	int *lines = (int *)argument;
	switch (request) {
	case TIOCMGET: *lines = modem_lines[fd]; return 0;
	case TIOCMSET: modem_lines[fd] = *lines; return 0;
	case TIOCMBIS: modem_lines[fd] |= *lines; return 0;
	case TIOCMBIC: modem_lines[fd] &= ~*lines; return 0;
	}
	errno = ENOTTY;
	return result;
}
