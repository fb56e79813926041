/* Stand-in for Windows CE's coredll.dll, built into libcoredll.so beside the exe.
   Only the calls UIHelper makes: a device context that is never null, and the screen's
   logical pixels per inch (LOGPIXELSX 88, LOGPIXELSY 90): 96, or LOGPIXELS when it is set. */
#include <stdlib.h>

void *GetDC(void *hwnd)
{
	(void)hwnd;
	return (void *)1;
}

int GetDeviceCaps(void *hdc, int index)
{
	const char *dpi = getenv("LOGPIXELS");
	(void)hdc;
	if (index != 88 && index != 90)
		return 0;
	return (dpi && atoi(dpi) > 0) ? atoi(dpi) : 96;
}

int ReleaseDC(void *hwnd, void *hdc)
{
	(void)hwnd;
	(void)hdc;
	return 1;
}
