/* Stand-in for the Windows PostMessage that the stand-ins in this folder need: under Mono's X11
 * driver a posted message is a ClientMessage on the window with message_type _SWF_PostMessageAtom
 * and data.l = { hwnd, message, wParam, lParam }. Each caller keeps its own X connection. */
#ifndef STUB_X11POST_H
#define STUB_X11POST_H

#include <X11/Xlib.h>
#include <stdint.h>

static void stub_post_message(Display **dpy, uintptr_t hwnd, long message, long wparam, long lparam)
{
    if (*dpy == NULL)
        *dpy = XOpenDisplay(NULL);
    if (*dpy == NULL || hwnd == 0)
        return;

    XEvent ev = {0};
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = XInternAtom(*dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = message;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(*dpy, (Window)hwnd, False, NoEventMask, &ev);
    XFlush(*dpy);
}

#endif
