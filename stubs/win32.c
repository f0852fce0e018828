/*
 * Stand-in for the Windows functions that Display Tester imports from user32.dll, gdi32.dll,
 * shcore.dll and dwmapi.dll, so that it runs under Mono on Linux with an X server. Windows is the
 * host that this machine lacks; this file does their work on X11 instead:
 *
 *  - DIB sections and memory DCs hold real pixel memory; BitBlt copies it into a memory DC, onto
 *    an X window (a DC from GetDC) or into a libgdiplus graphics (what Graphics.GetHdc returns
 *    under Mono), and PrintWindow reads a window's pixels back from the X server.
 *  - The displays are the X server's Xinerama heads (the whole screen without Xinerama), named
 *    \\.\DISPLAY1, \\.\DISPLAY2, ... in head order, at 60 Hz: a virtual screen has no rate of its
 *    own. The display configuration has one path per head and no EDID, friendly name, preferred
 *    mode or advanced colour, so the program shows those as not reported.
 *  - DPI comes from the screen's size in millimetres, rounded to a Windows scaling step.
 *
 * Built by DisplayTester.csproj outside Windows and mapped in by the dllmap it writes beside the
 * exe. Mono draws on its own X connection; this file uses that same connection (found through
 * Mono's embedding API), so its requests are ordered with Mono's and never read stale pixels.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xinerama.h>
#include <dlfcn.h>
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uint16_t WCHAR;
typedef struct { LONG x, y; } POINT;

#define TRUE 1
#define FALSE 0
#define SRCCOPY 0x00CC0020u
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define E_INVALIDARG ((LONG)0x80070057)
#define RATE 60 /* Hz reported for every head */
#define MAX_HEADS 16

/* ------------------------------------------------------------------ X connection */

static Display *own;

/* Mono's display (XplatUIX11.DisplayHandle), or a connection of our own outside Mono or before
 * Windows Forms has opened one. */
static Display *display(void)
{
    static Display *mono;
    if (mono) return mono;
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*field_from_name)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_get_field_from_name");
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*class_vtable)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_class_vtable");
    void (*static_get)(void *, void *, void *) = dlsym(RTLD_DEFAULT, "mono_field_static_get_value");
    if (image_loaded && class_from_name && field_from_name && domain_get && class_vtable && static_get) {
        void *image = image_loaded("System.Windows.Forms");
        void *klass = image ? class_from_name(image, "System.Windows.Forms", "XplatUIX11") : NULL;
        void *field = klass ? field_from_name(klass, "DisplayHandle") : NULL;
        void *vtable = field ? class_vtable(domain_get(), klass) : NULL;
        Display *d = NULL;
        if (vtable) static_get(vtable, field, &d);
        if (d) return mono = d;
    }
    if (!own) own = XOpenDisplay(NULL);
    return own;
}

static int x_error;
static int on_error(Display *d, XErrorEvent *e) { (void)d; x_error = e->error_code; return 0; }

/* Mono's error handler prints every X error; calls that may fail on a vanished window swap in
 * this quiet one and read x_error instead. */
static XErrorHandler trap(Display *d) { XSync(d, False); x_error = 0; return XSetErrorHandler(on_error); }
static void untrap(Display *d, XErrorHandler old) { XSync(d, False); XSetErrorHandler(old); }

typedef struct { int x, y, w, h; } Head;

/* The X server's monitors: its Xinerama heads, or the whole screen. */
static int heads(Head *out)
{
    Display *d = display();
    if (!d) return 0;
    int n = 0, ev, er;
    if (XineramaQueryExtension(d, &ev, &er) && XineramaIsActive(d)) {
        XineramaScreenInfo *s = XineramaQueryScreens(d, &n);
        if (n > MAX_HEADS) n = MAX_HEADS;
        for (int i = 0; i < n; i++) out[i] = (Head){ s[i].x_org, s[i].y_org, s[i].width, s[i].height };
        if (s) XFree(s);
    }
    if (n <= 0) {
        int scr = DefaultScreen(d);
        out[0] = (Head){ 0, 0, DisplayWidth(d, scr), DisplayHeight(d, scr) };
        n = 1;
    }
    return n;
}

/* The screen's DPI from its size in mm, rounded to a Windows scaling step (25% = 24 dpi), and
 * never under 100%. */
static int screen_dpi(void)
{
    Display *d = display();
    if (!d) return 96;
    int scr = DefaultScreen(d);
    int mm = DisplayWidthMM(d, scr);
    if (mm <= 0) return 96;
    int dpi = (int)lround(DisplayWidth(d, scr) * 25.4 / mm / 24.0) * 24;
    return dpi < 96 ? 96 : dpi;
}

/* Head of a device name: \\.\DISPLAYn as this file names them, and "Display n" or Mono's single
 * "Mono MWF Primary Display" as Mono's Screen.DeviceName names the same heads. */
static int head_of_name(const WCHAR *name, int n)
{
    char s[64] = "";
    if (!name) return 0;
    for (int i = 0; i < 63 && name[i]; i++) s[i] = name[i] < 128 ? (char)name[i] : '?';
    int k;
    if (sscanf(s, "\\\\.\\DISPLAY%d", &k) == 1 && k >= 1 && k <= n) return k - 1;
    if (sscanf(s, "Display %d", &k) == 1 && k >= 0 && k < n) return k;
    if (strcmp(s, "Mono MWF Primary Display") == 0) return 0;
    return -1;
}

static void put_w(WCHAR *dst, int cap, const char *src)
{
    int i = 0;
    for (; src && src[i] && i < cap - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

/* ------------------------------------------------------------------ GDI objects */

enum { OBJ_BITMAP = 1, OBJ_MEMDC, OBJ_WINDC };

typedef struct Obj {
    int kind;
    struct Obj *next;
    int w, h, bottom_up;   /* bitmap */
    uint32_t *bits;
    struct Obj *selected;  /* memory DC */
    Window window;         /* window DC */
    GC gc;
} Obj;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Obj *objects;
static uint32_t stock_pixel;
/* The 1x1 bitmap a new memory DC starts with, as on Windows. */
static Obj stock = { OBJ_BITMAP, NULL, 1, 1, 0, &stock_pixel, NULL, 0, 0 };

static Obj *add(Obj *o)
{
    pthread_mutex_lock(&lock);
    o->next = objects;
    objects = o;
    pthread_mutex_unlock(&lock);
    return o;
}

/* o when it is an object of this file of that kind; anything else (such as a libgdiplus graphics)
 * gives NULL. */
static Obj *ours(void *p, int kind)
{
    if (p == &stock) return kind == OBJ_BITMAP ? &stock : NULL;
    Obj *found = NULL;
    pthread_mutex_lock(&lock);
    for (Obj *o = objects; o; o = o->next)
        if (o == p) { found = o; break; }
    pthread_mutex_unlock(&lock);
    return found && found->kind == kind ? found : NULL;
}

static void drop(Obj *o)
{
    pthread_mutex_lock(&lock);
    for (Obj **p = &objects; *p; p = &(*p)->next)
        if (*p == o) { *p = o->next; break; }
    pthread_mutex_unlock(&lock);
    free(o);
}

static uint32_t *row(Obj *b, int y) { return b->bits + (size_t)(b->bottom_up ? b->h - 1 - y : y) * b->w; }

typedef struct {
    DWORD biSize; LONG biWidth, biHeight; uint16_t biPlanes, biBitCount;
    DWORD biCompression, biSizeImage; LONG biXPelsPerMeter, biYPelsPerMeter; DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* 32 bits a pixel, uncompressed: what the program asks for. */
void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bmi, DWORD usage, void **bits, void *section, DWORD offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bmi || bmi->biBitCount != 32 || bmi->biCompression != 0 || bmi->biWidth <= 0 || bmi->biHeight == 0) {
        errno = EINVAL;
        return NULL;
    }
    Obj *o = calloc(1, sizeof(Obj));
    if (!o) return NULL;
    o->kind = OBJ_BITMAP;
    o->w = bmi->biWidth;
    o->h = abs(bmi->biHeight);
    o->bottom_up = bmi->biHeight > 0;
    o->bits = calloc((size_t)o->w * o->h, 4);
    if (!o->bits) { free(o); errno = ENOMEM; return NULL; }
    if (bits) *bits = o->bits;
    return add(o);
}

void *CreateCompatibleDC(void *hdc)
{
    (void)hdc;
    Obj *o = calloc(1, sizeof(Obj));
    if (!o) return NULL;
    o->kind = OBJ_MEMDC;
    o->selected = &stock;
    return add(o);
}

void *SelectObject(void *hdc, void *obj)
{
    Obj *dc = ours(hdc, OBJ_MEMDC), *b = ours(obj, OBJ_BITMAP);
    if (!dc || !b) return NULL;
    Obj *old = dc->selected;
    dc->selected = b;
    return old;
}

BOOL DeleteDC(void *hdc)
{
    Obj *dc = ours(hdc, OBJ_MEMDC);
    if (!dc) return FALSE;
    drop(dc);
    return TRUE;
}

BOOL DeleteObject(void *obj)
{
    Obj *b = ours(obj, OBJ_BITMAP);
    if (!b || b == &stock) return FALSE;
    free(b->bits);
    drop(b);
    return TRUE;
}

/* Nothing is batched here: every call has finished when it returns. */
BOOL GdiFlush(void) { return TRUE; }

/* ------------------------------------------------------------------ libgdiplus */

static struct {
    int loaded;
    int (*GetDC)(void *, void **);
    int (*ReleaseDC)(void *, void *);
    int (*CreateBitmapFromScan0)(int, int, int, int, void *, void **);
    int (*DrawImageRectRectI)(void *, void *, int, int, int, int, int, int, int, int, int, void *, void *, void *);
    int (*DisposeImage)(void *);
} gdip;

static int gdip_load(void)
{
    if (gdip.loaded) return gdip.DrawImageRectRectI != NULL;
    gdip.loaded = 1;
    void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    if (!lib) lib = dlopen("libgdiplus.so", RTLD_LAZY | RTLD_NOLOAD);
    if (!lib) return 0;
    gdip.GetDC = dlsym(lib, "GdipGetDC");
    gdip.ReleaseDC = dlsym(lib, "GdipReleaseDC");
    gdip.CreateBitmapFromScan0 = dlsym(lib, "GdipCreateBitmapFromScan0");
    gdip.DisposeImage = dlsym(lib, "GdipDisposeImage");
    gdip.DrawImageRectRectI = gdip.GetDC && gdip.ReleaseDC && gdip.CreateBitmapFromScan0 && gdip.DisposeImage
        ? dlsym(lib, "GdipDrawImageRectRectI") : NULL;
    return gdip.DrawImageRectRectI != NULL;
}

/* Draws w x h pixels (alpha already 0xFF) at x, y of the graphics that Graphics.GetHdc handed
 * out. libgdiplus refuses drawing while its DC is out, so the DC is given back for the drawing
 * and taken again after it, leaving the state ReleaseHdc expects. */
static BOOL gdip_draw(void *graphics, uint32_t *px, int w, int h, int x, int y)
{
    if (!gdip_load()) return FALSE;
    void *bmp = NULL, *dc = NULL;
    gdip.ReleaseDC(graphics, graphics);
    int ok = gdip.CreateBitmapFromScan0(w, h, w * 4, 0x00022009 /* 32bppRGB */, px, &bmp) == 0;
    if (ok) ok = gdip.DrawImageRectRectI(graphics, bmp, x, y, w, h, 0, 0, w, h, 2 /* UnitPixel */, NULL, NULL, NULL) == 0;
    if (bmp) gdip.DisposeImage(bmp);
    gdip.GetDC(graphics, &dc);
    return ok;
}

/* ------------------------------------------------------------------ drawing */

static void put_window(Obj *dc, uint32_t *px, int w, int h, int x, int y)
{
    Display *d = display();
    int scr = DefaultScreen(d);
    XImage *img = XCreateImage(d, DefaultVisual(d, scr), DefaultDepth(d, scr), ZPixmap, 0, (char *)px, w, h, 32, w * 4);
    if (!img) return;
    XPutImage(d, dc->window, dc->gc, img, 0, 0, x, y, w, h);
    img->data = NULL; /* px belongs to the caller */
    XDestroyImage(img);
    XFlush(d);
}

/* Puts w x h pixels at x, y of any DC: a memory DC's bitmap, a window, or a libgdiplus graphics.
 * The pixels are owned by the caller and may be changed (alpha is forced to 0xFF). */
static BOOL deliver(void *hdc, uint32_t *px, int w, int h, int x, int y)
{
    Obj *dc;
    if ((dc = ours(hdc, OBJ_MEMDC))) {
        Obj *b = dc->selected;
        for (int r = 0; r < h; r++) {
            int ty = y + r;
            if (ty < 0 || ty >= b->h) continue;
            int x0 = x < 0 ? -x : 0, x1 = x + w > b->w ? b->w - x : w;
            if (x1 > x0) memcpy(row(b, ty) + x + x0, px + (size_t)r * w + x0, (size_t)(x1 - x0) * 4);
        }
        return TRUE;
    }
    /* Windows leaves the top byte of 32-bit DIB pixels unused; X and libgdiplus (which takes it
     * as premultiplied alpha) need it opaque. */
    for (size_t i = 0; i < (size_t)w * h; i++) px[i] |= 0xFF000000u;
    if ((dc = ours(hdc, OBJ_WINDC))) { put_window(dc, px, w, h, x, y); return TRUE; }
    return gdip_draw(hdc, px, w, h, x, y);
}

BOOL BitBlt(void *hdc, int x, int y, int cx, int cy, void *hdcSrc, int x1, int y1, DWORD rop)
{
    Obj *src = ours(hdcSrc, OBJ_MEMDC);
    if (!src || rop != SRCCOPY) return FALSE;
    Obj *b = src->selected;
    /* Clip the source to its bitmap, moving the destination along. */
    if (x1 < 0) { x -= x1; cx += x1; x1 = 0; }
    if (y1 < 0) { y -= y1; cy += y1; y1 = 0; }
    if (x1 + cx > b->w) cx = b->w - x1;
    if (y1 + cy > b->h) cy = b->h - y1;
    if (cx <= 0 || cy <= 0) return TRUE;
    uint32_t *px = malloc((size_t)cx * cy * 4);
    if (!px) return FALSE;
    for (int r = 0; r < cy; r++) memcpy(px + (size_t)r * cx, row(b, y1 + r) + x1, (size_t)cx * 4);
    BOOL ok = deliver(hdc, px, cx, cy, x, y);
    free(px);
    return ok;
}

/* ------------------------------------------------------------------ windows */

void *GetDC(Window hwnd)
{
    Display *d = display();
    if (!d) return NULL;
    Obj *o = calloc(1, sizeof(Obj));
    if (!o) return NULL;
    o->kind = OBJ_WINDC;
    o->window = hwnd ? hwnd : DefaultRootWindow(d);
    o->gc = XCreateGC(d, o->window, 0, NULL);
    return add(o);
}

int ReleaseDC(Window hwnd, void *hdc)
{
    (void)hwnd;
    Obj *dc = ours(hdc, OBJ_WINDC);
    if (!dc) return 0;
    XFreeGC(display(), dc->gc);
    drop(dc);
    return 1;
}

/* Copies what the X server shows of the window into hdc. Under Mono a form's handle is its
 * client window, which may be larger than its frame: only the part inside every ancestor and
 * the screen can be read. */
BOOL PrintWindow(Window hwnd, void *hdc, DWORD flags)
{
    (void)flags;
    Display *d = display();
    if (!d) return FALSE;
    XErrorHandler old = trap(d);
    XWindowAttributes a;
    BOOL ok = FALSE;
    if (!XGetWindowAttributes(d, hwnd, &a) || x_error || a.map_state != IsViewable) goto done;
    int left = 0, top = 0, right = a.width, bottom = a.height, ox = 0, oy = 0;
    Window cur = hwnd;
    for (;;) {
        Window root, parent, *children = NULL;
        unsigned int n;
        XWindowAttributes ca, pa;
        if (!XQueryTree(d, cur, &root, &parent, &children, &n)) goto done;
        if (children) XFree(children);
        if (!XGetWindowAttributes(d, cur, &ca)) goto done;
        ox += ca.x + ca.border_width;
        oy += ca.y + ca.border_width;
        if (!parent || !XGetWindowAttributes(d, parent, &pa)) goto done;
        /* The ancestor's area, in the window's own coordinates. */
        if (-ox > left) left = -ox;
        if (-oy > top) top = -oy;
        if (pa.width - ox < right) right = pa.width - ox;
        if (pa.height - oy < bottom) bottom = pa.height - oy;
        if (parent == root) break;
        cur = parent;
    }
    if (right <= left || bottom <= top) goto done;
    XImage *img = XGetImage(d, hwnd, left, top, right - left, bottom - top, AllPlanes, ZPixmap);
    if (!img || x_error) { if (img) XDestroyImage(img); goto done; }
    int w = right - left, h = bottom - top;
    uint32_t *px = malloc((size_t)w * h * 4);
    if (px) {
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
                px[(size_t)r * w + c] = img->bits_per_pixel == 32
                    ? ((uint32_t *)(img->data + (size_t)r * img->bytes_per_line))[c]
                    : (uint32_t)XGetPixel(img, c, r);
        ok = deliver(hdc, px, w, h, left, top);
        free(px);
    }
    XDestroyImage(img);
done:
    untrap(d, old);
    return ok;
}

/* ------------------------------------------------------------------ DPI */

static int head_at(POINT pt, DWORD flags)
{
    Head hs[MAX_HEADS];
    int n = heads(hs), best = -1;
    long bestGap = -1;
    for (int i = 0; i < n; i++) {
        long dx = pt.x < hs[i].x ? hs[i].x - pt.x : pt.x >= hs[i].x + hs[i].w ? pt.x - (hs[i].x + hs[i].w - 1) : 0;
        long dy = pt.y < hs[i].y ? hs[i].y - pt.y : pt.y >= hs[i].y + hs[i].h ? pt.y - (hs[i].y + hs[i].h - 1) : 0;
        long gap = dx * dx + dy * dy;
        if (bestGap < 0 || gap < bestGap) { bestGap = gap; best = i; }
    }
    if (bestGap != 0) {
        if (flags == 0) return -1;      /* MONITOR_DEFAULTTONULL */
        if (flags == 1) return n ? 0 : -1; /* MONITOR_DEFAULTTOPRIMARY */
    }
    return best;
}

void *MonitorFromPoint(POINT pt, DWORD flags)
{
    int i = head_at(pt, flags);
    return i < 0 ? NULL : (void *)(intptr_t)(i + 1);
}

LONG GetDpiForMonitor(void *monitor, int type, uint32_t *dpiX, uint32_t *dpiY)
{
    (void)type;
    Head hs[MAX_HEADS];
    intptr_t i = (intptr_t)monitor - 1;
    if (i < 0 || i >= heads(hs) || !dpiX || !dpiY) return E_INVALIDARG;
    *dpiX = *dpiY = (uint32_t)screen_dpi();
    return 0;
}

static BOOL window_valid(Display *d, Window hwnd, XWindowAttributes *a)
{
    XErrorHandler old = trap(d);
    BOOL ok = XGetWindowAttributes(d, hwnd, a) && !x_error;
    untrap(d, old);
    return ok;
}

uint32_t GetDpiForWindow(Window hwnd)
{
    Display *d = display();
    XWindowAttributes a;
    /* One DPI for the whole X screen, so any window's is the screen's. */
    return d && hwnd && window_valid(d, hwnd, &a) ? (uint32_t)screen_dpi() : 0;
}

/* X scales no window, so each one sees every physical pixel: per-monitor aware (v2). */
void *GetWindowDpiAwarenessContext(Window hwnd)
{
    Display *d = display();
    XWindowAttributes a;
    return d && hwnd && window_valid(d, hwnd, &a) ? (void *)(intptr_t)-4 : NULL;
}

int GetAwarenessFromDpiAwarenessContext(void *context)
{
    switch ((intptr_t)context) {
    case -1: case -5: return 0; /* unaware, unaware with GDI scaling */
    case -2: return 1;          /* system aware */
    case -3: case -4: return 2; /* per-monitor aware, v1 and v2 */
    default: return -1;
    }
}

/* ------------------------------------------------------------------ messages and composition */

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; DWORD time; POINT pt; } MSG;

/* Reports a waiting message when X input is pending on Mono's connection. Mono's timers are out
 * of sight here, so after 50 ms without one it reports a message too: the caller's idle loop then
 * returns to the Windows Forms loop, which fires a timer that was due when that loop entered Idle
 * without waiting, and a 40 ms timer always is after a 50 ms slice. The message stays queued. */
BOOL PeekMessageA(MSG *msg, void *hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
    (void)hwnd; (void)min; (void)max; (void)remove;
    static struct timespec last;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (msg) memset(msg, 0, sizeof(MSG));
    Display *d = display();
    double since = (now.tv_sec - last.tv_sec) + (now.tv_nsec - last.tv_nsec) / 1e9;
    if ((d && XEventsQueued(d, QueuedAfterFlush) > 0) || since >= 0.050) {
        last = now;
        return TRUE;
    }
    return FALSE;
}

/* Waits until everything drawn has reached the X server, then for the next tick of the
 * displays' refresh rate. */
LONG DwmFlush(void)
{
    Display *d = display();
    if (d) XSync(d, False);
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    const int64_t period = 1000000000LL / RATE;
    int64_t t = (int64_t)now.tv_sec * 1000000000LL + now.tv_nsec;
    int64_t next = (t / period + 1) * period;
    struct timespec until = { (time_t)(next / 1000000000LL), (long)(next % 1000000000LL) };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &until, NULL) == EINTR) { }
    return 0;
}

/* ------------------------------------------------------------------ displays */

typedef struct {
    DWORD cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; DWORD StateFlags; WCHAR DeviceID[128]; WCHAR DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    LONG dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;
_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW is 220 bytes on Windows");
_Static_assert(sizeof(DISPLAY_DEVICEW) == 840, "DISPLAY_DEVICEW is 840 bytes on Windows");

static void device_name(WCHAR *dst, int i)
{
    char s[32];
    snprintf(s, sizeof s, "\\\\.\\DISPLAY%d", i + 1);
    put_w(dst, 32, s);
}

/* The adapters: one per head. Monitors under an adapter are not reported. */
BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *dd, DWORD flags)
{
    (void)flags;
    Head hs[MAX_HEADS];
    if (device || !dd || index >= (DWORD)heads(hs)) return FALSE;
    memset(&dd->DeviceName, 0, sizeof(DISPLAY_DEVICEW) - sizeof(DWORD));
    device_name(dd->DeviceName, (int)index);
    put_w(dd->DeviceString, 128, ServerVendor(display()));
    dd->StateFlags = 0x1 /* attached to desktop */ | (index == 0 ? 0x4 /* primary */ : 0);
    return TRUE;
}

/* One mode per head: its current size at RATE Hz. */
BOOL EnumDisplaySettingsExW(const WCHAR *name, DWORD mode, DEVMODEW *dm, DWORD flags)
{
    (void)flags;
    Head hs[MAX_HEADS];
    int n = heads(hs), i = head_of_name(name, n);
    /* ENUM_CURRENT_SETTINGS, ENUM_REGISTRY_SETTINGS, or the first and only mode. */
    if (i < 0 || !dm || !(mode == 0xFFFFFFFFu || mode == 0xFFFFFFFEu || mode == 0)) return FALSE;
    memset(dm, 0, sizeof(DEVMODEW));
    put_w(dm->dmDeviceName, 32, ServerVendor(display()));
    dm->dmSize = sizeof(DEVMODEW);
    dm->dmFields = 0x20 | 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000; /* position, orientation, bpp, size, rate */
    dm->dmPositionX = hs[i].x;
    dm->dmPositionY = hs[i].y;
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = hs[i].w;
    dm->dmPelsHeight = hs[i].h;
    dm->dmDisplayFrequency = RATE;
    return TRUE;
}

typedef struct { DWORD LowPart; LONG HighPart; } LUID;
typedef struct { DWORD num, den; } RATIONAL;
typedef struct {
    LUID adapterId; DWORD id, modeInfoIdx, statusFlags;
} PATH_SOURCE;
typedef struct {
    LUID adapterId; DWORD id, modeInfoIdx, outputTechnology, rotation, scaling;
    RATIONAL refreshRate; DWORD scanLineOrdering; BOOL targetAvailable; DWORD statusFlags;
} PATH_TARGET;
typedef struct { PATH_SOURCE source; PATH_TARGET target; DWORD flags; } PATH_INFO;
typedef struct {
    uint64_t pixelRate; RATIONAL hSyncFreq, vSyncFreq; DWORD activeW, activeH, totalW, totalH, videoStandard, scanLineOrdering;
} VIDEO_SIGNAL_INFO;
typedef struct { DWORD width, height, pixelFormat; POINT position; } SOURCE_MODE;
typedef struct {
    DWORD infoType, id; LUID adapterId;
    union { VIDEO_SIGNAL_INFO target; SOURCE_MODE source; } mode;
} MODE_INFO;
typedef struct { DWORD type, size; LUID adapterId; DWORD id; } INFO_HEADER;
_Static_assert(sizeof(PATH_INFO) == 72, "DISPLAYCONFIG_PATH_INFO is 72 bytes on Windows");
_Static_assert(sizeof(MODE_INFO) == 64, "DISPLAYCONFIG_MODE_INFO is 64 bytes on Windows");

/* The X screen stands for the one adapter. */
static LUID adapter(void) { Display *d = display(); return (LUID){ d ? (DWORD)DefaultScreen(d) : 0, 0 }; }

#define QDC_ALL_PATHS 1
#define QDC_ONLY_ACTIVE_PATHS 2

LONG GetDisplayConfigBufferSizes(DWORD flags, DWORD *numPaths, DWORD *numModes)
{
    Head hs[MAX_HEADS];
    if (!(flags & (QDC_ALL_PATHS | QDC_ONLY_ACTIVE_PATHS)) || !numPaths || !numModes) return ERROR_INVALID_PARAMETER;
    int n = heads(hs);
    *numPaths = n;
    *numModes = 2 * n; /* a source and a target mode per path */
    return 0;
}

LONG QueryDisplayConfig(DWORD flags, DWORD *numPaths, PATH_INFO *paths, DWORD *numModes, MODE_INFO *modes, void *topology)
{
    (void)topology;
    Head hs[MAX_HEADS];
    if (!(flags & (QDC_ALL_PATHS | QDC_ONLY_ACTIVE_PATHS)) || !numPaths || !numModes || !paths || !modes) return ERROR_INVALID_PARAMETER;
    int n = heads(hs);
    if (*numPaths < (DWORD)n || *numModes < (DWORD)(2 * n)) return ERROR_INSUFFICIENT_BUFFER;
    LUID id = adapter();
    for (int i = 0; i < n; i++) {
        memset(&paths[i], 0, sizeof(PATH_INFO));
        paths[i].source = (PATH_SOURCE){ id, (DWORD)i, (DWORD)(2 * i), 1 /* in use */ };
        paths[i].target = (PATH_TARGET){ id, (DWORD)i, (DWORD)(2 * i + 1), 0xFFFFFFFFu /* other */, 1, 1,
                                         { RATE, 1 }, 1 /* progressive */, TRUE, 1 /* in use */ };
        paths[i].flags = 1; /* active */
        memset(&modes[2 * i], 0, 2 * sizeof(MODE_INFO));
        modes[2 * i].infoType = 1; /* source */
        modes[2 * i].id = i;
        modes[2 * i].adapterId = id;
        modes[2 * i].mode.source = (SOURCE_MODE){ hs[i].w, hs[i].h, 4 /* 32 bpp */, { hs[i].x, hs[i].y } };
        modes[2 * i + 1].infoType = 2; /* target */
        modes[2 * i + 1].id = i;
        modes[2 * i + 1].adapterId = id;
        modes[2 * i + 1].mode.target = (VIDEO_SIGNAL_INFO){ (uint64_t)hs[i].w * hs[i].h * RATE, { (DWORD)hs[i].h * RATE, 1 }, { RATE, 1 },
                                                            hs[i].w, hs[i].h, hs[i].w, hs[i].h, 0, 1 };
    }
    *numPaths = n;
    *numModes = 2 * n;
    return 0;
}

LONG DisplayConfigGetDeviceInfo(INFO_HEADER *h)
{
    Head hs[MAX_HEADS];
    if (!h || h->id >= (DWORD)heads(hs) || h->adapterId.LowPart != adapter().LowPart || h->adapterId.HighPart != 0)
        return ERROR_INVALID_PARAMETER;
    switch (h->type) {
    case 1: /* source name */
        if (h->size < sizeof(INFO_HEADER) + 64) return ERROR_INVALID_PARAMETER;
        device_name((WCHAR *)(h + 1), (int)h->id);
        return 0;
    case 2: /* target name: no EDID, so no ids, friendly name or device path */
        if (h->size < 420) return ERROR_INVALID_PARAMETER;
        memset(h + 1, 0, 420 - sizeof(INFO_HEADER));
        ((DWORD *)(h + 1))[1] = 0xFFFFFFFFu; /* output technology: other */
        return 0;
    default:
        return ERROR_NOT_SUPPORTED;
    }
}
