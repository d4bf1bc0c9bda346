/*
 * Stand-in for the game. It shows one X window for each title in GAME_TITLES (split at ';',
 * default "Game"), each with _NET_WM_PID set, appends a few lines to SilentLog/SilentLog.log in
 * its working folder, stays GAME_SECONDS seconds (default 10), and just before it exits prints
 * each window's title and how many of user32's icons (the USER32_* properties) it holds.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

int main(void)
{
    const char *titles = getenv("GAME_TITLES"), *seconds = getenv("GAME_SECONDS"), *user = getenv("USER");
    char list[1024];
    snprintf(list, sizeof list, "%s", titles ? titles : "Game");
    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "game: no X display\n"); return 1; }
    Atom pidAtom = XInternAtom(d, "_NET_WM_PID", False);
    long pid = getpid();
    Window w[16];
    int n = 0;
    for (char *t = strtok(list, ";"); t && n < 16; t = strtok(NULL, ";")) {
        w[n] = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 320, 200, 0, 0, 0);
        XStoreName(d, w[n], t);
        XChangeProperty(d, w[n], pidAtom, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
        XMapWindow(d, w[n++]);
    }
    XFlush(d);

    mkdir("SilentLog", 0755);
    FILE *log = fopen("SilentLog/SilentLog.log", "a");
    if (log) {
        fprintf(log, "oyun basladi, pid %ld\r\n", pid);
        fprintf(log, "ayarlar okundu: C:\\Users\\%s\\AppData\\Local\\oyun.ini\r\n", user ? user : "oyuncu");
        fprintf(log, "sunucuya baglanildi\r\n");
        fclose(log);
    }

    sleep(seconds ? atoi(seconds) : 10);

    for (int i = 0; i < n; i++) {
        char *name = NULL;
        int icons = 0, count = 0;
        Atom *props = XListProperties(d, w[i], &count);
        for (int j = 0; j < count; j++) {
            char *p = XGetAtomName(d, props[j]);
            if (p && strncmp(p, "USER32_", 7) == 0) icons++;
            if (p) XFree(p);
        }
        if (props) XFree(props);
        XFetchName(d, w[i], &name);
        printf("%s (icons %d)\n", name ? name : "", icons);
        if (name) XFree(name);
    }
    fflush(stdout);
    XCloseDisplay(d);
    return 0;
}
