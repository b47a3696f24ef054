/* Stand-in for the Windows user32 functions that MainForm imports, on X11 and libgdiplus.
 * UpdateLayeredWindow puts the selected bitmap of a memory DC on the form's X window
 * (premultiplied colour over black); RegisterHotKey grabs the key on the root window and a thread
 * posts WM_HOTKEY to the form the way Mono's X11 driver receives posted messages; GetAsyncKeyState
 * reads the X keymap; SendMessage with WM_NCLBUTTONDOWN on HTCAPTION moves the form's top-level X
 * window with the pointer while button 1 is held and then posts WM_EXITSIZEMOVE, as the Windows
 * move loop does. The DC bookkeeping that gdi32.c exposes lives here too, so both share it.
 * The hook calls, ReleaseCapture and any other message sent are plain. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/select.h>

typedef struct { void *selected; } StandInDC;

/* libgdiplus: the HBITMAP that Mono's Bitmap.GetHbitmap returns is a GpBitmap pointer. */
typedef struct { int x, y, width, height; } GpRect;
typedef struct { unsigned int width, height; int stride; int format; unsigned char *scan0; uintptr_t reserved; unsigned char rest[192]; } GpBitmapData;
extern int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned int flags, int format, GpBitmapData *data);
extern int GdipBitmapUnlockBits(void *bitmap, GpBitmapData *data);
extern int GdipGetImageWidth(void *image, unsigned int *width);
extern int GdipGetImageHeight(void *image, unsigned int *height);
extern int GdipDisposeImage(void *image);
#define PIXEL_FORMAT_32BPP_PARGB 0x000E200B

typedef struct { int id; long hwnd; unsigned int vk, modifiers; KeyCode code; unsigned int mask; int down; } HotKey;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static HotKey hotkeys[32];
static int hotkey_count;
static int x_error;

static XErrorHandler previous_handler;

/* The handler is process-wide, so errors on Mono's own connection go on to Mono's handler. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d != display && previous_handler) return previous_handler(d, e);
    x_error = e->error_code;
    return 0;
}

static void *hotkey_thread(void *unused);

/* Opens the shared connection once; the caller holds the lock. */
static Display *connect_display(void)
{
    if (display) return display;
    display = XOpenDisplay(NULL);
    if (!display) return NULL;
    previous_handler = XSetErrorHandler(on_x_error);
    Bool supported;
    XkbSetDetectableAutoRepeat(display, True, &supported);
    pthread_t thread;
    pthread_create(&thread, NULL, hotkey_thread, NULL);
    pthread_detach(thread);
    return display;
}

static KeySym keysym_for(unsigned int vk)
{
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x1B: return XK_Escape;
    case 0x0D: return XK_Return;
    case 0x20: return XK_space;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    default: return NoSymbol;
    }
}

static unsigned int x_mask(unsigned int modifiers)
{
    unsigned int mask = 0;
    if (modifiers & 1) mask |= Mod1Mask;     /* MOD_ALT */
    if (modifiers & 2) mask |= ControlMask;  /* MOD_CONTROL */
    if (modifiers & 4) mask |= ShiftMask;    /* MOD_SHIFT */
    if (modifiers & 8) mask |= Mod4Mask;     /* MOD_WIN */
    return mask;
}

/* Caps Lock and Num Lock must not stop a hotkey, so each grab is made with every combination of them. */
static const unsigned int lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

int RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    Display *d = connect_display();
    KeySym sym = keysym_for(vk);
    if (d && sym != NoSymbol && hotkey_count < 32) {
        HotKey *key = &hotkeys[hotkey_count];
        key->id = id; key->hwnd = (long)(intptr_t)hwnd; key->vk = vk; key->modifiers = modifiers;
        key->code = XKeysymToKeycode(d, sym); key->mask = x_mask(modifiers); key->down = 0;
        x_error = 0;
        for (int i = 0; i < 4; i++) XGrabKey(d, key->code, key->mask | lock_masks[i], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
        XSync(d, False);
        ok = x_error == 0 && key->code != 0;
        if (ok) hotkey_count++;
        else for (int i = 0; i < 4; i++) XUngrabKey(d, key->code, key->mask | lock_masks[i], DefaultRootWindow(d));
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int k = 0; k < hotkey_count; k++) {
        if (hotkeys[k].hwnd != (long)(intptr_t)hwnd || hotkeys[k].id != id) continue;
        for (int i = 0; i < 4; i++) XUngrabKey(display, hotkeys[k].code, hotkeys[k].mask | lock_masks[i], DefaultRootWindow(display));
        XFlush(display);
        hotkeys[k] = hotkeys[--hotkey_count];
        found = 1;
        break;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* Posts a message the way Mono's X11 driver takes posted messages: a ClientMessage of type
 * _SWF_PostMessageAtom with {hwnd, message, wParam, lParam}. The caller holds the lock. */
static void post_message(long hwnd, long message, long w, long l)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.display = display;
    event.xclient.window = (Window)hwnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = hwnd;
    event.xclient.data.l[1] = message;
    event.xclient.data.l[2] = w;
    event.xclient.data.l[3] = l;
    XSendEvent(display, (Window)hwnd, False, NoEventMask, &event);
    XFlush(display);
}

static void post_hotkey(HotKey *key) { post_message(key->hwnd, 0x0312, key->id, (long)((key->vk << 16) | (key->modifiers & 0xF))); }

static void *hotkey_thread(void *unused)
{
    (void)unused;
    for (;;) {
        fd_set fds;
        FD_ZERO(&fds);
        int fd = ConnectionNumber(display);
        FD_SET(fd, &fds);
        struct timeval wait = { 0, 20000 };
        select(fd + 1, &fds, NULL, NULL, &wait);
        pthread_mutex_lock(&lock);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress && event.type != KeyRelease) continue;
            unsigned int state = event.xkey.state & ~(LockMask | Mod2Mask);
            for (int k = 0; k < hotkey_count; k++) {
                HotKey *key = &hotkeys[k];
                if (key->code != event.xkey.keycode) continue;
                if (event.type == KeyRelease) { key->down = 0; continue; }
                if ((state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) != key->mask) continue;
                /* MOD_NOREPEAT: a held key sends one WM_HOTKEY until it is released. */
                if (key->down && (key->modifiers & 0x4000)) continue;
                key->down = 1;
                post_hotkey(key);
            }
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

short GetAsyncKeyState(int vk)
{
    short state = 0;
    pthread_mutex_lock(&lock);
    Display *d = connect_display();
    KeySym sym = keysym_for((unsigned int)vk);
    if (d && sym != NoSymbol) {
        char keys[32];
        XQueryKeymap(d, keys);
        KeyCode code = XKeysymToKeycode(d, sym);
        if (code && (keys[code / 8] & (1 << (code % 8)))) state = (short)0x8000;
    }
    pthread_mutex_unlock(&lock);
    return state;
}

/* ---- device contexts: a DC only remembers the object selected into it ---- */
void *standin_new_dc(void) { return calloc(1, sizeof(StandInDC)); }
void standin_free_dc(void *dc) { free(dc); }
void *standin_select(void *dc, void *object)
{
    if (!dc) return NULL;
    StandInDC *context = dc;
    void *previous = context->selected;
    context->selected = object;
    return previous;
}

void *GetDC(void *hwnd) { (void)hwnd; return standin_new_dc(); }
int ReleaseDC(void *hwnd, void *dc) { (void)hwnd; standin_free_dc(dc); return 1; }

typedef struct { int x, y; } NativePoint;
typedef struct { int cx, cy; } NativeSize;

int UpdateLayeredWindow(void *hwnd, void *dst, NativePoint *position, NativeSize *size, void *src, NativePoint *source, int key, void *blend, int flags)
{
    (void)dst; (void)position; (void)key; (void)blend; (void)flags;
    StandInDC *context = src;
    if (!context || !context->selected || !size) return 0;
    void *bitmap = context->selected;
    unsigned int width = 0, height = 0;
    GdipGetImageWidth(bitmap, &width);
    GdipGetImageHeight(bitmap, &height);
    int sx = source ? source->x : 0, sy = source ? source->y : 0;
    int w = size->cx < (int)width - sx ? size->cx : (int)width - sx;
    int h = size->cy < (int)height - sy ? size->cy : (int)height - sy;
    if (w <= 0 || h <= 0) return 0;
    GpRect rect = { sx, sy, w, h };
    GpBitmapData data;
    memset(&data, 0, sizeof data);
    if (GdipBitmapLockBits(bitmap, &rect, 1, PIXEL_FORMAT_32BPP_PARGB, &data) != 0) return 0;
    int ok = 0;
    pthread_mutex_lock(&lock);
    Display *d = connect_display();
    if (d) {
        /* Premultiplied BGRA rows are already the colour over black that a 24-bit visual shows. */
        char *pixels = malloc((size_t)w * h * 4);
        for (int row = 0; row < h; row++) memcpy(pixels + (size_t)row * w * 4, data.scan0 + (size_t)row * data.stride, (size_t)w * 4);
        XImage *image = XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), 24, ZPixmap, 0, pixels, w, h, 32, w * 4);
        GC gc = XCreateGC(d, (Window)(intptr_t)hwnd, 0, NULL);
        x_error = 0;
        XPutImage(d, (Window)(intptr_t)hwnd, gc, image, 0, 0, 0, 0, w, h);
        XFreeGC(d, gc);
        XDestroyImage(image);
        XSync(d, False);
        ok = x_error == 0;
    }
    pthread_mutex_unlock(&lock);
    GdipBitmapUnlockBits(bitmap, &data);
    return ok;
}

/* WM_NCLBUTTONDOWN (0xA1) on HTCAPTION (2): the window follows the pointer's offset until button 1
 * is released, then WM_EXITSIZEMOVE (0x232) is posted to the form. */
void *SendMessage(void *hwnd, int message, void *w, void *l)
{
    (void)l;
    if (message != 0xA1 || (intptr_t)w != 2) return NULL;
    pthread_mutex_lock(&lock);
    Display *d = connect_display();
    if (!d) { pthread_mutex_unlock(&lock); return NULL; }
    /* The form's handle may be an inner window: the one moved is its ancestor just below the root. */
    Window root = DefaultRootWindow(d), top = (Window)(intptr_t)hwnd, parent = None, child, unused, *children;
    unsigned int count, mask;
    while (XQueryTree(d, top, &unused, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == None) break;
        top = parent;
    }
    XWindowAttributes start;
    int x0, y0, x, y, wx, wy;
    XGetWindowAttributes(d, top, &start);
    XQueryPointer(d, root, &unused, &child, &x0, &y0, &wx, &wy, &mask);
    while (mask & Button1Mask) {
        pthread_mutex_unlock(&lock);
        usleep(10000);
        pthread_mutex_lock(&lock);
        XQueryPointer(d, root, &unused, &child, &x, &y, &wx, &wy, &mask);
        XMoveWindow(d, top, start.x + x - x0, start.y + y - y0);
        XFlush(d);
    }
    post_message((long)(intptr_t)hwnd, 0x0232, 0, 0);
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* ---- plain ---- */
void *SetWindowsHookEx(int id, void *callback, void *module, unsigned int thread) { (void)id; (void)callback; (void)module; (void)thread; return NULL; }
int UnhookWindowsHookEx(void *hook) { (void)hook; return 1; }
void *CallNextHookEx(void *hook, int code, void *w, void *l) { (void)hook; (void)code; (void)w; (void)l; return NULL; }
int ReleaseCapture(void) { return 1; }
