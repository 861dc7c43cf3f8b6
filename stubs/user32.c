/*
 * Stand-in for the few Windows user32.dll calls the program makes, built as libuser32.so and
 * mapped for Mono by the dllmap in src/App.config. Window handles are the X windows Mono's
 * Windows Forms driver uses, and a posted message is the ClientMessage (_SWF_PostMessageAtom)
 * that the driver hands to the window's WndProc, also when it comes from another process.
 * Clipboard changes are the XFixes owner changes of the CLIPBOARD selection.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

#define WM_CLIPBOARDUPDATE 0x031D
#define MAX_LISTENERS 16

static pthread_mutex_t listener_lock = PTHREAD_MUTEX_INITIALIZER;
static Window listeners[MAX_LISTENERS];
static int listener_count;
static Display *watch_display;

static int ignore_error(Display *display, XErrorEvent *error)
{
    return 0;
}

static int post(Display *display, Window window, long msg, long wParam, long lParam)
{
    XEvent ev;
    memset(&ev, 0, sizeof(ev));
    ev.xclient.type = ClientMessage;
    ev.xclient.window = window;
    ev.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)window;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wParam;
    ev.xclient.data.l[3] = lParam;
    return XSendEvent(display, window, False, NoEventMask, &ev) != 0;
}

/* Depth-first search for the window whose WM_NAME is the caption. */
static Window find_named(Display *display, Window window, const char *caption)
{
    char *name = NULL;
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0, i;
    if (XFetchName(display, window, &name) && name != NULL)
    {
        int same = strcmp(name, caption) == 0;
        XFree(name);
        if (same) return window;
    }
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count && !found; i++) found = find_named(display, children[i], caption);
    if (children != NULL) XFree(children);
    return found;
}

/* Mono's handle for a window is the client window inside the X window that carries the caption. */
void *FindWindowA(const char *lpClassName, const char *lpWindowName)
{
    Display *display = XOpenDisplay(NULL);
    Window found = 0, root, parent, *children = NULL;
    unsigned int count = 0;
    if (display == NULL || lpWindowName == NULL)
    {
        if (display != NULL) XCloseDisplay(display);
        return NULL;
    }
    XErrorHandler previous = XSetErrorHandler(ignore_error);
    found = find_named(display, DefaultRootWindow(display), lpWindowName);
    if (found && XQueryTree(display, found, &root, &parent, &children, &count) && count > 0) found = children[0];
    if (children != NULL) XFree(children);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (void *)(uintptr_t)found;
}

int PostMessageA(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL) return 0;
    XErrorHandler previous = XSetErrorHandler(ignore_error);
    int ok = post(display, (Window)(uintptr_t)hWnd, msg, wParam, lParam);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return ok;
}

/* Windows posts one WM_CLIPBOARDUPDATE per change; X reports a change to no owner, and the same
 * change (same selection timestamp) again each time the owner sets the selection again. */
static void *watch_clipboard(void *arg)
{
    int event_base, error_base, i;
    Time last_change = CurrentTime;
    XFixesQueryExtension(watch_display, &event_base, &error_base);
    XFixesSelectSelectionInput(watch_display, DefaultRootWindow(watch_display),
        XInternAtom(watch_display, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    for (;;)
    {
        XEvent ev;
        XNextEvent(watch_display, &ev);
        if (ev.type != event_base + XFixesSelectionNotify) continue;
        XFixesSelectionNotifyEvent *notify = (XFixesSelectionNotifyEvent *)&ev;
        if (notify->owner == None || notify->selection_timestamp == last_change) continue;
        last_change = notify->selection_timestamp;
        pthread_mutex_lock(&listener_lock);
        for (i = 0; i < listener_count; i++) post(watch_display, listeners[i], WM_CLIPBOARDUPDATE, 0, 0);
        XFlush(watch_display);
        pthread_mutex_unlock(&listener_lock);
    }
    return NULL;
}

int AddClipboardFormatListener(void *hwnd)
{
    int ok = 0, i;
    pthread_mutex_lock(&listener_lock);
    if (watch_display == NULL && (watch_display = XOpenDisplay(NULL)) != NULL)
    {
        pthread_t thread;
        pthread_create(&thread, NULL, watch_clipboard, NULL);
        pthread_detach(thread);
    }
    for (i = 0; i < listener_count && listeners[i] != (Window)(uintptr_t)hwnd; i++) { }
    if (watch_display != NULL && hwnd != NULL && i == listener_count && listener_count < MAX_LISTENERS)
    {
        listeners[listener_count++] = (Window)(uintptr_t)hwnd;
        ok = 1;
    }
    pthread_mutex_unlock(&listener_lock);
    return ok;
}

int RemoveClipboardFormatListener(void *hwnd)
{
    int ok = 0, i;
    pthread_mutex_lock(&listener_lock);
    for (i = 0; i < listener_count; i++)
    {
        if (listeners[i] != (Window)(uintptr_t)hwnd) continue;
        listeners[i] = listeners[--listener_count];
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&listener_lock);
    return ok;
}
