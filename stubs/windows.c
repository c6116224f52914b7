/* Hace de user32.dll y kernel32.dll de Windows para Mono: SystemParametersInfo, GetTickCount y
   GetLastInputInfo. La última entrada del usuario sale del tiempo sin uso del servidor X
   (MIT-SCREEN-SAVER), así que el mouse y las teclas, también los de xdotool, cuentan. */
#include <stdio.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { unsigned cbSize; unsigned dwTime; } LASTINPUTINFO;

int SystemParametersInfo(unsigned accion, unsigned param, void *pv, unsigned flags)
{
    fprintf(stderr, "SystemParametersInfo %u %u %u\n", accion, param, flags);
    return 1;
}

unsigned GetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (unsigned)(t.tv_sec * 1000ULL + t.tv_nsec / 1000000);
}

int GetLastInputInfo(LASTINPUTINFO *lii)
{
    static Display *d;
    XScreenSaverInfo *info;
    if (!d && !(d = XOpenDisplay(NULL))) return 0;
    info = XScreenSaverAllocInfo();
    XScreenSaverQueryInfo(d, DefaultRootWindow(d), info);
    lii->dwTime = GetTickCount() - (unsigned)info->idle;
    XFree(info);
    return 1;
}
