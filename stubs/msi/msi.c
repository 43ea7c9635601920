/* Stand-in for Windows Installer's msi.dll, not Windows Installer itself: just enough for WiX DTF's
   Session.Log and session[...] to run under Mono on Linux. There is one install session per process,
   named by any handle that is not a record; it keeps its property table in memory, and its install log
   is standard output. A record keeps its field count and field 0. Strings are UTF-16, as Mono
   marshals DTF's Unicode strings. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define RECORDS 64
#define FIRST_RECORD 2

typedef uint16_t wchar;

static struct record { int open; unsigned count; wchar *field0; } records[RECORDS];
static struct property { wchar *name, *value; struct property *next; } *properties;

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *copy = calloc(n + 1, sizeof(wchar));
    memcpy(copy, s, n * sizeof(wchar));
    return copy;
}

static struct record *find_record(unsigned handle)
{
    unsigned i = handle - FIRST_RECORD;
    return i < RECORDS && records[i].open ? &records[i] : NULL;
}

static struct property *find_property(const wchar *name)
{
    for (struct property *p = properties; p; p = p->next)
        if (wlen(p->name) == wlen(name) && !memcmp(p->name, name, wlen(name) * sizeof(wchar)))
            return p;
    return NULL;
}

/* Writes s to standard output as one UTF-8 line. */
static void log_line(const wchar *s)
{
    for (size_t i = 0, n = wlen(s); i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    putchar('\n');
    fflush(stdout);
}

unsigned MsiCreateRecord(unsigned count)
{
    for (unsigned i = 0; i < RECORDS; i++)
        if (!records[i].open) {
            records[i] = (struct record) { 1, count, NULL };
            return i + FIRST_RECORD;
        }
    return 0;
}

unsigned MsiRecordGetFieldCount(unsigned handle)
{
    struct record *r = find_record(handle);
    return r ? r->count : (unsigned) -1;
}

unsigned MsiRecordSetStringW(unsigned handle, unsigned field, const wchar *value)
{
    struct record *r = find_record(handle);
    if (!r)
        return ERROR_INVALID_HANDLE;
    if (field == 0) {
        free(r->field0);
        r->field0 = wdup(value);
    }
    return 0;
}

unsigned MsiCloseHandle(unsigned handle)
{
    struct record *r = find_record(handle);
    if (r) {
        free(r->field0);
        r->open = 0;
    }
    return 0;
}

int MsiProcessMessage(unsigned install, int type, unsigned record)
{
    struct record *r = find_record(record);
    if (!r)
        return -1;
    log_line(r->field0);
    return 0;
}

int MsiGetMode(unsigned install, int mode)
{
    return 0;
}

unsigned MsiGetPropertyW(unsigned install, const wchar *name, wchar *buffer, unsigned *length)
{
    struct property *p = find_property(name);
    const wchar *value = p ? p->value : NULL;
    unsigned n = wlen(value);
    if (*length <= n) {
        *length = n;
        return ERROR_MORE_DATA;
    }
    memcpy(buffer, value, n * sizeof(wchar));
    buffer[n] = 0;
    *length = n;
    return 0;
}

unsigned MsiSetPropertyW(unsigned install, const wchar *name, const wchar *value)
{
    struct property *p = find_property(name);
    if (!p) {
        p = calloc(1, sizeof *p);
        p->name = wdup(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(value);
    return 0;
}
