/*
 * Stand-in for the Windows user32.dll calls of src/Native.cs, for Mono on X11: the same entry
 * points, doing their work on the X server named by DISPLAY. A Mono Control.Handle is the X id of
 * the window's client area; the client area's X parent is the form's top-level window.
 * Built by the project on every system but Windows; the program's config maps user32.dll here.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

static int ignore_errors(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *open_display(void)
{
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(ignore_errors);
    return display;
}

/* The window's X parent, or 0 when the window is gone. */
static Window parent_of(Window window, Window *root)
{
    Window parent = 0, *children = NULL;
    unsigned int count;
    if (!XQueryTree(display, window, root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent;
}

/* The form's top-level window: the client area's parent, unless the window is a top-level one. */
static Window top_of(Window window)
{
    Window root, parent = parent_of(window, &root);
    return parent && parent != root ? parent : window;
}

int IsWindow(Window window)
{
    XWindowAttributes attributes;
    return window && open_display() && XGetWindowAttributes(display, window, &attributes);
}

typedef struct { int left, top, right, bottom; } Rect;

int GetClientRect(Window window, Rect *rect)
{
    XWindowAttributes attributes;
    if (!window || !open_display() || !XGetWindowAttributes(display, window, &attributes)) return 0;
    rect->left = rect->top = 0;
    rect->right = attributes.width;
    rect->bottom = attributes.height;
    return 1;
}

Window SetParent(Window child, Window parent)
{
    Window root, top, old;
    if (!IsWindow(child) || !IsWindow(parent)) return 0;
    top = top_of(child);
    old = parent_of(top, &root);
    XReparentWindow(display, top, parent, 0, 0);
    XSync(display, False);
    return old;
}

/* X windows have no style slots: the values are only kept, so the previous one can be returned. */
static struct { Window window; int index; long value; } slots[32];

long SetWindowLongPtrW(Window window, int index, long value)
{
    long previous = 0;
    int i, free_slot = -1;
    for (i = 0; i < 32; i++) {
        if (slots[i].window == window && slots[i].index == index) { previous = slots[i].value; slots[i].value = value; return previous; }
        if (!slots[i].window && free_slot < 0) free_slot = i;
    }
    if (free_slot >= 0) { slots[free_slot].window = window; slots[free_slot].index = index; slots[free_slot].value = value; }
    return previous;
}

int MoveWindow(Window window, int x, int y, int width, int height, int repaint)
{
    (void)repaint;
    if (!IsWindow(window) || width <= 0 || height <= 0) return 0;
    XMoveResizeWindow(display, top_of(window), x, y, (unsigned int)width, (unsigned int)height);
    XSync(display, False);
    return 1;
}

/* Virtual-key codes and the keysyms of the keys that carry them. */
static const struct { int key; KeySym first, second; } keys[] = {
    { 0x08, XK_BackSpace, 0 }, { 0x09, XK_Tab, 0 }, { 0x0D, XK_Return, XK_KP_Enter }, { 0x10, XK_Shift_L, XK_Shift_R },
    { 0x11, XK_Control_L, XK_Control_R }, { 0x12, XK_Alt_L, XK_Alt_R }, { 0x13, XK_Pause, 0 }, { 0x14, XK_Caps_Lock, 0 },
    { 0x1B, XK_Escape, 0 }, { 0x20, XK_space, 0 }, { 0x21, XK_Prior, 0 }, { 0x22, XK_Next, 0 }, { 0x23, XK_End, 0 },
    { 0x24, XK_Home, 0 }, { 0x25, XK_Left, 0 }, { 0x26, XK_Up, 0 }, { 0x27, XK_Right, 0 }, { 0x28, XK_Down, 0 },
    { 0x2C, XK_Print, 0 }, { 0x2D, XK_Insert, 0 }, { 0x2E, XK_Delete, 0 }, { 0x5B, XK_Super_L, 0 }, { 0x5C, XK_Super_R, 0 },
    { 0x5D, XK_Menu, 0 }, { 0x90, XK_Num_Lock, 0 }, { 0x91, XK_Scroll_Lock, 0 }, { 0xA0, XK_Shift_L, 0 }, { 0xA1, XK_Shift_R, 0 },
    { 0xA2, XK_Control_L, 0 }, { 0xA3, XK_Control_R, 0 }, { 0xA4, XK_Alt_L, 0 }, { 0xA5, XK_Alt_R, 0 },
};

static int key_down(const char *keymap, KeySym symbol)
{
    KeyCode code = symbol ? XKeysymToKeycode(display, symbol) : 0;
    return code && (keymap[code / 8] & (1 << (code % 8)));
}

/* The high bit is set while the key or mouse button is down now. */
short GetAsyncKeyState(int key)
{
    char keymap[32];
    KeySym symbol = 0;
    size_t i;
    if (!open_display()) return 0;
    if (key == 0x01 || key == 0x02 || key == 0x04) {
        Window root, child;
        int x, y, window_x, window_y;
        unsigned int mask;
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &window_x, &window_y, &mask);
        return mask & (key == 0x01 ? Button1Mask : key == 0x02 ? Button3Mask : Button2Mask) ? (short)0x8000 : 0;
    }
    XQueryKeymap(display, keymap);
    if (key >= 'A' && key <= 'Z') symbol = XK_a + (key - 'A');
    else if (key >= '0' && key <= '9') symbol = XK_0 + (key - '0');
    else if (key >= 0x60 && key <= 0x69) symbol = XK_KP_0 + (key - 0x60);
    else if (key >= 0x70 && key <= 0x7B) symbol = XK_F1 + (key - 0x70);
    if (symbol) return key_down(keymap, symbol) ? (short)0x8000 : 0;
    for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].key == key) return key_down(keymap, keys[i].first) || key_down(keymap, keys[i].second) ? (short)0x8000 : 0;
    return 0;
}
