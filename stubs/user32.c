/*
 * Stand-in for Windows' user32.dll over X11, with only the exports that GameBranding calls.
 * Under Mono, this file built as libuser32.so on LD_LIBRARY_PATH is loaded for "user32.dll".
 * A window handle is an X window id, the top-level windows are the root's children, a
 * window's process is its _NET_WM_PID and its text is its WM_NAME (Latin-1, which UTF-16 holds
 * unit for unit). Window and class icons are kept as window properties named USER32_*.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>

static Display *d;

/* A window that is gone between two calls is no error for the caller. */
static int ignore(Display *dpy, XErrorEvent *e) { (void)dpy; (void)e; return 0; }

static Display *dpy(void)
{
    if (!d) { d = XOpenDisplay(NULL); XSetErrorHandler(ignore); }
    return d;
}

/* Reads, and with set also writes, the handle kept under a property; returns the old one. */
static intptr_t keep(Window w, const char *kind, int index, int set, intptr_t value)
{
    char name[32];
    snprintf(name, sizeof name, "USER32_%s%d", kind, index);
    Atom a = XInternAtom(dpy(), name, False), type;
    int format;
    unsigned long n, after;
    unsigned char *p = NULL;
    intptr_t old = 0;
    if (XGetWindowProperty(d, w, a, 0, 2, False, XA_CARDINAL, &type, &format, &n, &after, &p) == Success
        && p && n == sizeof old)
        memcpy(&old, p, sizeof old);
    if (p) XFree(p);
    if (set) {
        XChangeProperty(d, w, a, XA_CARDINAL, 8, PropModeReplace, (unsigned char *)&value, sizeof value);
        XFlush(d);
    }
    return old;
}

int EnumWindows(int (*cb)(intptr_t, intptr_t), intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    Display *x = dpy();
    if (!XQueryTree(x, DefaultRootWindow(x), &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && cb((intptr_t)children[i], lParam); i++) {}
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t w, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *p = NULL;
    Display *x = dpy();
    *pid = 0;
    if (XGetWindowProperty(x, w, XInternAtom(x, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
            &type, &format, &n, &after, &p) == Success && p && n == 1)
        *pid = (uint32_t)*(unsigned long *)p;
    if (p) XFree(p);
    return *pid;
}

int IsWindowVisible(intptr_t w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy(), w, &a) && a.map_state == IsViewable;
}

int GetWindowText(intptr_t w, uint16_t *s, int max)
{
    char *name = NULL;
    int n = 0;
    if (max <= 0) return 0;
    if (XFetchName(dpy(), w, &name) && name)
        for (; name[n] && n < max - 1; n++) s[n] = (unsigned char)name[n];
    s[n] = 0;
    if (name) XFree(name);
    return n;
}

int GetWindowTextLength(intptr_t w)
{
    char *name = NULL;
    int n = XFetchName(dpy(), w, &name) && name ? (int)strlen(name) : 0;
    if (name) XFree(name);
    return n;
}

int SetWindowText(intptr_t w, const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *name = malloc(n + 1);
    for (size_t i = 0; i <= n; i++) name[i] = s[i] < 256 ? (char)s[i] : '?';
    XStoreName(dpy(), w, name);
    XFlush(d);
    free(name);
    return 1;
}

/* Only WM_GETICON (0x7F) and WM_SETICON (0x80); wParam says which icon. */
intptr_t SendMessage(intptr_t w, int msg, intptr_t wParam, intptr_t lParam)
{
    if (msg == 0x7F) return keep(w, "ICON", (int)wParam, 0, 0);
    if (msg == 0x80) return keep(w, "ICON", (int)wParam, 1, lParam);
    return 0;
}

intptr_t SetClassLongPtrW(intptr_t w, int index, intptr_t value) { return keep(w, "CLASS", index, 1, value); }

uint32_t SetClassLongW(intptr_t w, int index, uint32_t value) { return (uint32_t)keep(w, "CLASS", index, 1, value); }
