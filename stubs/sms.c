/* Stand-in for the phone's sms.dll, built into libsms.so beside the exe.
   SmsSendMessage does not reach a network: it appends "number<TAB>text" as one UTF-8 line to
   the outbox file named by SMS_OUTBOX, else SmsOutbox.txt beside this library. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_FAIL ((intptr_t)0x80004005)
#define MAX_HANDLES 8

static int open_handles[MAX_HANDLES];

intptr_t SmsOpen(const char *protocol, intptr_t modes, intptr_t *handle, intptr_t event)
{
	int i;
	(void)protocol; (void)modes; (void)event;
	for (i = 0; i < MAX_HANDLES; i++) {
		if (!open_handles[i]) {
			open_handles[i] = 1;
			*handle = i + 1;
			return 0;
		}
	}
	return E_FAIL;
}

static int is_open(intptr_t h)
{
	return h >= 1 && h <= MAX_HANDLES && open_handles[h - 1];
}

/* Writes nchars UTF-16LE code units as UTF-8, stopping at a NUL. */
static void put_utf16(FILE *f, const unsigned char *p, size_t nchars)
{
	size_t i;
	for (i = 0; i < nchars; i++) {
		unsigned long c = p[2 * i] | (p[2 * i + 1] << 8);
		if (c == 0)
			break;
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < nchars) {
			unsigned long lo = p[2 * i + 2] | (p[2 * i + 3] << 8);
			c = 0x10000 + ((c - 0xD800) << 10) + (lo - 0xDC00);
			i++;
		}
		if (c < 0x80)
			fputc((int)c, f);
		else if (c < 0x800)
			fprintf(f, "%c%c", (int)(0xC0 | (c >> 6)), (int)(0x80 | (c & 0x3F)));
		else if (c < 0x10000)
			fprintf(f, "%c%c%c", (int)(0xE0 | (c >> 12)), (int)(0x80 | ((c >> 6) & 0x3F)), (int)(0x80 | (c & 0x3F)));
		else
			fprintf(f, "%c%c%c%c", (int)(0xF0 | (c >> 18)), (int)(0x80 | ((c >> 12) & 0x3F)),
				(int)(0x80 | ((c >> 6) & 0x3F)), (int)(0x80 | (c & 0x3F)));
	}
}

/* dest is an SMS_ADDRESS: a 4-byte address type, then 256 UTF-16 characters of number. */
intptr_t SmsSendMessage(intptr_t h, void *smsc, const unsigned char *dest, void *validity,
	const unsigned char *data, intptr_t size, const unsigned char *provider, intptr_t provsize,
	int encoding, intptr_t options, void *msgid)
{
	char path[PATH_MAX];
	const char *outbox = getenv("SMS_OUTBOX");
	Dl_info self;
	FILE *f;
	(void)smsc; (void)validity; (void)provider; (void)provsize; (void)encoding; (void)options; (void)msgid;
	if (!is_open(h) || dest == NULL || data == NULL)
		return E_FAIL;
	if (outbox == NULL || *outbox == 0) {
		char *slash;
		if (!dladdr((void *)SmsSendMessage, &self) || self.dli_fname == NULL)
			return E_FAIL;
		snprintf(path, sizeof path, "%s", self.dli_fname);
		slash = strrchr(path, '/');
		snprintf(slash ? slash + 1 : path, sizeof path - (slash ? (size_t)(slash + 1 - path) : 0), "SmsOutbox.txt");
		outbox = path;
	}
	f = fopen(outbox, "a");
	if (f == NULL)
		return E_FAIL;
	put_utf16(f, dest + 4, 256);
	fputc('\t', f);
	put_utf16(f, data, (size_t)size / 2);
	fputc('\n', f);
	fclose(f);
	return 0;
}

intptr_t SmsClose(intptr_t h)
{
	if (!is_open(h))
		return E_FAIL;
	open_handles[h - 1] = 0;
	return 0;
}
