/* Stand-in for the three user32.dll functions that MainWindow calls, built as libuser32.so beside
 * CampusMeal.exe (Mono looks for it there). ReleaseCapture and SendMessage have no window manager
 * move to start here; GetLastInputInfo takes the X server's idle time (XScreenSaver extension) and
 * gives dwTime on the clock of Mono's Environment.TickCount (CLOCK_MONOTONIC, ms). */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { int32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t handle, int message, intptr_t parameter, intptr_t data) { return 0; }

int GetLastInputInfo(LASTINPUTINFO *info)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL) return 0;
    XScreenSaverInfo *saver = XScreenSaverAllocInfo();
    int ok = saver != NULL && XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver);
    if (ok)
    {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        uint64_t nowMs = (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
        info->dwTime = (uint32_t)(nowMs - saver->idle);
    }
    if (saver != NULL) XFree(saver);
    XCloseDisplay(display);
    return ok;
}
