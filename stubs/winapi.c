/* Stand-in, not part of the program: the two Windows API calls Rozpocitano.exe makes through
 * P/Invoke, for running it under Mono on Linux/X11. Mono's dllmap (Rozpocitano.exe.config) maps
 * user32.dll and dwmapi.dll to this library (libwinapi.so, built beside the exe by the csproj).
 *
 * GetClipboardSequenceNumber: like Windows, a number that changes whenever the clipboard changes.
 *   It counts the X CLIPBOARD selection's owner changes made by other programs, seen through the
 *   XFixes extension on the library's own display connection (X-Resource tells whose window owns
 *   it). The program's own changes are not counted: Mono sends them to the X server only after the
 *   call that copied has returned, so counting them would make every copy look overwritten at once.
 *   Never 0 (the program uses 0 for "nothing copied").
 * DwmSetWindowAttribute: there is no Desktop Window Manager here; does nothing and returns S_OK.
 *
 * Build: gcc -shared -fPIC -o libwinapi.so winapi.c -lX11 -lXfixes -lXRes
 */
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <unistd.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int tried, fixes_event;
static unsigned int sequence = 1;

/* Whether the window belongs to a client of another process (or one whose process is unknown). */
static int foreign(Window owner)
{
    XResClientIdSpec spec = { owner, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0, i;
    pid_t pid = -1;
    if (XResQueryClientIds(display, 1, &spec, &count, &values) == Success)
        for (i = 0; i < count; i++)
            if (XResGetClientIdType(&values[i]) == XRES_CLIENT_ID_PID) pid = XResGetClientPid(&values[i]);
    if (values) XResClientIdsDestroy(count, values);
    return pid != getpid();
}

unsigned int GetClipboardSequenceNumber(void)
{
    pthread_mutex_lock(&lock);
    if (!tried) {
        int error;
        tried = 1;
        display = XOpenDisplay(NULL);
        if (display && XFixesQueryExtension(display, &fixes_event, &error))
            XFixesSelectSelectionInput(display, DefaultRootWindow(display),
                XInternAtom(display, "CLIPBOARD", False),
                XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask
                | XFixesSelectionClientCloseNotifyMask);
        else if (display) { XCloseDisplay(display); display = NULL; }
    }
    if (display) {
        /* A round trip, so every owner change the server has made so far is in the queue. */
        XSync(display, False);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != fixes_event + XFixesSelectionNotify) continue;
            XFixesSelectionNotifyEvent *change = (XFixesSelectionNotifyEvent *)&event;
            /* None as owner (cleared, or the owner went away) leaves nothing to protect. */
            if (change->owner != None && foreign(change->owner) && ++sequence == 0) sequence = 1;
        }
    }
    unsigned int result = sequence;
    pthread_mutex_unlock(&lock);
    return result;
}

int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0; /* S_OK */
}
