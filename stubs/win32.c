/* Stand-in for Windows' user32.dll and dwmapi.dll, for running OpaqueTaskbar on Linux under Mono:
 * built as libuser32.so, and with -DDWMAPI as libdwmapi.so. The desktop is the text file named by
 * TASKBARS, one top-level window a line: "class left top right bottom". A window's handle is its
 * line number, from 1. The file is read again on every call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;

/* Reads window hwnd of the desktop file; 0 when there is no such window. */
static int window(intptr_t hwnd, char cls[128], RECT *r)
{
    FILE *f = getenv("TASKBARS") ? fopen(getenv("TASKBARS"), "r") : NULL;
    char line[256];
    int found = 0;
    for (intptr_t n = 1; f && !found && hwnd > 0 && fgets(line, sizeof line, f); n++)
        found = n == hwnd && sscanf(line, "%127s %d %d %d %d", cls, &r->left, &r->top, &r->right, &r->bottom) == 5;
    if (f)
        fclose(f);
    return found;
}

#ifndef DWMAPI
/* Mono passes Unicode strings as UTF-16; the names here are ASCII. */
static void narrow(const uint16_t *w, char s[128])
{
    int i;
    for (i = 0; w && w[i] && i < 127; i++)
        s[i] = (char)w[i];
    s[i] = 0;
}

/* The next top-level window after hwndChildAfter with the class; windows have no titles here. */
void *FindWindowExW(void *hwndParent, void *hwndChildAfter, const uint16_t *lpszClass, const uint16_t *lpszWindow)
{
    char want[128], cls[128];
    RECT r;
    narrow(lpszClass, want);
    for (intptr_t hwnd = (intptr_t)hwndChildAfter + 1; window(hwnd, cls, &r); hwnd++)
        if (!lpszClass || strcmp(cls, want) == 0)
            return (void *)hwnd;
    return NULL;
}

int GetWindowRect(void *hWnd, RECT *lpRect)
{
    char cls[128];
    return window((intptr_t)hWnd, cls, lpRect);
}

/* The same name always gives the same id, from 0xC000 up. */
unsigned int RegisterWindowMessageW(const uint16_t *lpString)
{
    static char names[0x4000][128];
    static int count;
    char name[128];
    int i = 0;
    narrow(lpString, name);
    while (i < count && strcmp(names[i], name) != 0)
        i++;
    if (i == 0x4000)
        return 0;
    if (i == count)
        strcpy(names[count++], name);
    return 0xC000 + i;
}
#else
/* Records the call on stdout, and in the file named by DWM_LOG when that is set. */
int DwmSetWindowAttribute(void *hwnd, unsigned int dwAttribute, const void *pvAttribute, unsigned int cbAttribute)
{
    char cls[128], line[256];
    RECT r;
    FILE *log;
    if (!window((intptr_t)hwnd, cls, &r))
        return (int)0x80070057;
    snprintf(line, sizeof line, "%s %d %d %d %d attribute %u = %d\n", cls, r.left, r.top, r.right, r.bottom, dwAttribute, *(const int *)pvAttribute);
    fputs(line, stdout);
    fflush(stdout);
    if (getenv("DWM_LOG") && (log = fopen(getenv("DWM_LOG"), "a"))) {
        fputs(line, log);
        fclose(log);
    }
    return 0;
}
#endif
