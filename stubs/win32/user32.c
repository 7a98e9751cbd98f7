/*
 * libuser32.so — stands in for Windows' user32.dll under Mono on Linux (X11).
 * Mono resolves [DllImport("user32.dll")] to this file when it is on LD_LIBRARY_PATH.
 * Only the entry points the program imports, with Windows x64 signatures and struct layouts,
 * each doing its work on the X display:
 *   RegisterHotKey/UnregisterHotKey   passive key grabs on the root window -> WM_HOTKEY
 *   SendMessage                       the message posted to the window
 *   SendInput                         keys by virtual key, relative mouse moves, buttons and wheel through XTest
 *   GetForegroundWindow, SetForegroundWindow, GetWindowThreadProcessId
 *   RegisterRawInputDevices, GetRawInputData   XInput2 raw events -> WM_INPUT + RAWINPUT
 *   MapVirtualKeyW                    virtual key -> scan code
 *   EnumDisplaySettings               the X screen size
 * A message reaches a Mono control as an X ClientMessage of type _SWF_PostMessageAtom
 * (format 32, data.l = {hwnd, msg, wParam, lParam}) sent to the control's window
 * (HWND == the X window id of the control); Mono's X11 driver posts it to the control.
 * Hotkeys and raw input are read by an event thread on connections of its own: raw events on a
 * connection apart from the one holding the key grabs, since the server keeps raw events from
 * the client whose grab is active (an F9 release would be lost).
 */
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XResproto.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>
#include <math.h>

#define EXPORT __attribute__((visibility("default")))

typedef int WINBOOL;
typedef uint32_t UINT, DWORD;
typedef uint16_t WORD, USHORT;
typedef int32_t LONG;
typedef uint32_t ULONG;
typedef uintptr_t HWND, WPARAM, ULONG_PTR, HANDLE;
typedef intptr_t LPARAM, LRESULT;

#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_INPUT 0x00FF
#define WM_HOTKEY 0x0312

/* ---------------------------------------------------------------- displays and X errors */

static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static Display *cdpy;             /* calls from any thread, under cmu */
static pthread_mutex_t cmu = PTHREAD_MUTEX_INITIALIZER;
static Atom c_post, c_pid, c_active;

static Display *edpy;             /* the event thread's connections, under emu: key grabs, */
static Display *rdpy;             /* and raw input */
static pthread_mutex_t emu = PTHREAD_MUTEX_INITIALIZER;
static Atom e_post;
static int wake_fd[2] = {-1, -1};
static int xi_opcode = -1;

static __thread int t_xerr;       /* last X error seen on this thread for our displays */
static XErrorHandler prev_handler;
static pthread_mutex_t hmu = PTHREAD_MUTEX_INITIALIZER;

static int on_xerror(Display *d, XErrorEvent *e)
{
    if (d == cdpy || d == edpy || d == rdpy) { t_xerr = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Our handler takes the errors of our own connections and hands every other one (Mono's) on. */
static void ensure_handler(void)
{
    pthread_mutex_lock(&hmu);
    XErrorHandler h = XSetErrorHandler(on_xerror);
    if (h != on_xerror) prev_handler = h;
    pthread_mutex_unlock(&hmu);
}

__attribute__((constructor)) static void init_threads(void) { XInitThreads(); }

static void open_displays(void)
{
    cdpy = XOpenDisplay(NULL);
    edpy = XOpenDisplay(NULL);
    rdpy = XOpenDisplay(NULL);
    if (!cdpy || !edpy || !rdpy) {
        if (cdpy) XCloseDisplay(cdpy);
        if (edpy) XCloseDisplay(edpy);
        if (rdpy) XCloseDisplay(rdpy);
        cdpy = edpy = rdpy = NULL;
        return;
    }
    ensure_handler();
    c_post = XInternAtom(cdpy, "_SWF_PostMessageAtom", False);
    c_pid = XInternAtom(cdpy, "_NET_WM_PID", False);
    c_active = XInternAtom(cdpy, "_NET_ACTIVE_WINDOW", False);
    e_post = XInternAtom(edpy, "_SWF_PostMessageAtom", False);
}

/* Locks the call display; NULL when there is no X display. */
static Display *cd_lock(void)
{
    pthread_once(&g_once, open_displays);
    if (!cdpy) return NULL;
    pthread_mutex_lock(&cmu);
    ensure_handler();
    t_xerr = 0;
    return cdpy;
}
static void cd_unlock(void) { pthread_mutex_unlock(&cmu); }

static void post(Display *d, Atom type, HWND hwnd, UINT msg, uintptr_t w, intptr_t l)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.display = d;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = type;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = (long)msg;
    ev.xclient.data.l[2] = (long)w;
    ev.xclient.data.l[3] = (long)l;
    XSendEvent(d, (Window)hwnd, False, NoEventMask, &ev);
}

/* ---------------------------------------------------------------- keys: VK <-> keysym <-> scan code */

/* ext: 1 = E0 prefix, 2 = E1 prefix. The first row for a VK is the keysym SendInput uses. */
static const struct { uint8_t vk; KeySym ks; uint8_t scan; uint8_t ext; } keys[] = {
    {0x08, XK_BackSpace, 0x0E, 0}, {0x09, XK_Tab, 0x0F, 0}, {0x09, XK_ISO_Left_Tab, 0x0F, 0},
    {0x0C, XK_KP_Begin, 0x4C, 0}, {0x0D, XK_Return, 0x1C, 0}, {0x0D, XK_KP_Enter, 0x1C, 1},
    {0x10, XK_Shift_L, 0x2A, 0}, {0x10, XK_Shift_R, 0x36, 0},
    {0x11, XK_Control_L, 0x1D, 0}, {0x11, XK_Control_R, 0x1D, 1},
    {0x12, XK_Alt_L, 0x38, 0}, {0x12, XK_Alt_R, 0x38, 1}, {0x12, XK_ISO_Level3_Shift, 0x38, 1}, {0x12, XK_Meta_L, 0x38, 0},
    {0x13, XK_Pause, 0x1D, 2}, {0x14, XK_Caps_Lock, 0x3A, 0}, {0x1B, XK_Escape, 0x01, 0}, {0x20, XK_space, 0x39, 0},
    {0x21, XK_Prior, 0x49, 1}, {0x21, XK_KP_Prior, 0x49, 0}, {0x22, XK_Next, 0x51, 1}, {0x22, XK_KP_Next, 0x51, 0},
    {0x23, XK_End, 0x4F, 1}, {0x23, XK_KP_End, 0x4F, 0}, {0x24, XK_Home, 0x47, 1}, {0x24, XK_KP_Home, 0x47, 0},
    {0x25, XK_Left, 0x4B, 1}, {0x25, XK_KP_Left, 0x4B, 0}, {0x26, XK_Up, 0x48, 1}, {0x26, XK_KP_Up, 0x48, 0},
    {0x27, XK_Right, 0x4D, 1}, {0x27, XK_KP_Right, 0x4D, 0}, {0x28, XK_Down, 0x50, 1}, {0x28, XK_KP_Down, 0x50, 0},
    {0x2C, XK_Print, 0x37, 1}, {0x2D, XK_Insert, 0x52, 1}, {0x2D, XK_KP_Insert, 0x52, 0},
    {0x2E, XK_Delete, 0x53, 1}, {0x2E, XK_KP_Delete, 0x53, 0},
    {0x30, XK_0, 0x0B, 0}, {0x31, XK_1, 0x02, 0}, {0x32, XK_2, 0x03, 0}, {0x33, XK_3, 0x04, 0}, {0x34, XK_4, 0x05, 0},
    {0x35, XK_5, 0x06, 0}, {0x36, XK_6, 0x07, 0}, {0x37, XK_7, 0x08, 0}, {0x38, XK_8, 0x09, 0}, {0x39, XK_9, 0x0A, 0},
    {'A', XK_a, 0x1E, 0}, {'B', XK_b, 0x30, 0}, {'C', XK_c, 0x2E, 0}, {'D', XK_d, 0x20, 0}, {'E', XK_e, 0x12, 0},
    {'F', XK_f, 0x21, 0}, {'G', XK_g, 0x22, 0}, {'H', XK_h, 0x23, 0}, {'I', XK_i, 0x17, 0}, {'J', XK_j, 0x24, 0},
    {'K', XK_k, 0x25, 0}, {'L', XK_l, 0x26, 0}, {'M', XK_m, 0x32, 0}, {'N', XK_n, 0x31, 0}, {'O', XK_o, 0x18, 0},
    {'P', XK_p, 0x19, 0}, {'Q', XK_q, 0x10, 0}, {'R', XK_r, 0x13, 0}, {'S', XK_s, 0x1F, 0}, {'T', XK_t, 0x14, 0},
    {'U', XK_u, 0x16, 0}, {'V', XK_v, 0x2F, 0}, {'W', XK_w, 0x11, 0}, {'X', XK_x, 0x2D, 0}, {'Y', XK_y, 0x15, 0},
    {'Z', XK_z, 0x2C, 0},
    {0x5B, XK_Super_L, 0x5B, 1}, {0x5C, XK_Super_R, 0x5C, 1}, {0x5D, XK_Menu, 0x5D, 1},
    {0x60, XK_KP_0, 0x52, 0}, {0x61, XK_KP_1, 0x4F, 0}, {0x62, XK_KP_2, 0x50, 0}, {0x63, XK_KP_3, 0x51, 0},
    {0x64, XK_KP_4, 0x4B, 0}, {0x65, XK_KP_5, 0x4C, 0}, {0x66, XK_KP_6, 0x4D, 0}, {0x67, XK_KP_7, 0x47, 0},
    {0x68, XK_KP_8, 0x48, 0}, {0x69, XK_KP_9, 0x49, 0}, {0x6A, XK_KP_Multiply, 0x37, 0}, {0x6B, XK_KP_Add, 0x4E, 0},
    {0x6C, XK_KP_Separator, 0x53, 0}, {0x6D, XK_KP_Subtract, 0x4A, 0}, {0x6E, XK_KP_Decimal, 0x53, 0},
    {0x6F, XK_KP_Divide, 0x35, 1},
    {0x70, XK_F1, 0x3B, 0}, {0x71, XK_F2, 0x3C, 0}, {0x72, XK_F3, 0x3D, 0}, {0x73, XK_F4, 0x3E, 0},
    {0x74, XK_F5, 0x3F, 0}, {0x75, XK_F6, 0x40, 0}, {0x76, XK_F7, 0x41, 0}, {0x77, XK_F8, 0x42, 0},
    {0x78, XK_F9, 0x43, 0}, {0x79, XK_F10, 0x44, 0}, {0x7A, XK_F11, 0x57, 0}, {0x7B, XK_F12, 0x58, 0},
    {0x7C, XK_F13, 0x64, 0}, {0x7D, XK_F14, 0x65, 0}, {0x7E, XK_F15, 0x66, 0}, {0x7F, XK_F16, 0x67, 0},
    {0x80, XK_F17, 0x68, 0}, {0x81, XK_F18, 0x69, 0}, {0x82, XK_F19, 0x6A, 0}, {0x83, XK_F20, 0x6B, 0},
    {0x84, XK_F21, 0x6C, 0}, {0x85, XK_F22, 0x6D, 0}, {0x86, XK_F23, 0x6E, 0}, {0x87, XK_F24, 0x76, 0},
    {0x90, XK_Num_Lock, 0x45, 0}, {0x91, XK_Scroll_Lock, 0x46, 0},
    {0xA0, XK_Shift_L, 0x2A, 0}, {0xA1, XK_Shift_R, 0x36, 0}, {0xA2, XK_Control_L, 0x1D, 0},
    {0xA3, XK_Control_R, 0x1D, 1}, {0xA4, XK_Alt_L, 0x38, 0}, {0xA5, XK_Alt_R, 0x38, 1},
    {0xAD, XF86XK_AudioMute, 0x20, 1}, {0xAE, XF86XK_AudioLowerVolume, 0x2E, 1},
    {0xAF, XF86XK_AudioRaiseVolume, 0x30, 1}, {0xB0, XF86XK_AudioNext, 0x19, 1}, {0xB1, XF86XK_AudioPrev, 0x10, 1},
    {0xB2, XF86XK_AudioStop, 0x24, 1}, {0xB3, XF86XK_AudioPlay, 0x22, 1},
    {0xBA, XK_semicolon, 0x27, 0}, {0xBB, XK_equal, 0x0D, 0}, {0xBC, XK_comma, 0x33, 0}, {0xBD, XK_minus, 0x0C, 0},
    {0xBE, XK_period, 0x34, 0}, {0xBF, XK_slash, 0x35, 0}, {0xC0, XK_grave, 0x29, 0},
    {0xDB, XK_bracketleft, 0x1A, 0}, {0xDC, XK_backslash, 0x2B, 0}, {0xDD, XK_bracketright, 0x1B, 0},
    {0xDE, XK_apostrophe, 0x28, 0}, {0xE2, XK_less, 0x56, 0},
};
#define NKEYS (sizeof keys / sizeof keys[0])

/* keysym for a VK; ext picks the right-hand Ctrl/Alt and the keypad Enter */
static KeySym vk_to_keysym(unsigned vk, int ext)
{
    switch (vk) {
    case 0x10: return XK_Shift_L;
    case 0x11: return ext ? XK_Control_R : XK_Control_L;
    case 0x12: return ext ? XK_Alt_R : XK_Alt_L;
    case 0x0D: return ext ? XK_KP_Enter : XK_Return;
    }
    for (size_t i = 0; i < NKEYS; i++) if (keys[i].vk == vk) return keys[i].ks;
    return NoSymbol;
}

static int keysym_row(KeySym ks)
{
    for (size_t i = 0; i < NKEYS; i++) if (keys[i].ks == ks) return (int)i;
    return -1;
}

/* ---------------------------------------------------------------- hotkeys */

#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000

struct hotkey { HWND hwnd; int id; UINT mods; UINT vk; KeyCode kc; unsigned xmods; int down; int used; };
static struct hotkey hk[64];
static const unsigned lock_variants[] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask};
#define HOTKEY_STATE (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

/* ---------------------------------------------------------------- raw input */

#define RIM_TYPEMOUSE 0
#define RIM_TYPEKEYBOARD 1
#define RIDEV_REMOVE 0x1
#define RID_INPUT 0x10000003

typedef struct { USHORT usUsagePage, usUsage; DWORD dwFlags; HWND hwndTarget; } RAWINPUTDEVICE;
typedef struct { DWORD dwType, dwSize; HANDLE hDevice; WPARAM wParam; } RAWINPUTHEADER;
typedef struct {
    USHORT usFlags;
    union { ULONG ulButtons; struct { USHORT usButtonFlags, usButtonData; } s; } u;
    ULONG ulRawButtons; LONG lLastX, lLastY; ULONG ulExtraInformation;
} RAWMOUSE;
typedef struct { USHORT MakeCode, Flags, Reserved, VKey; UINT Message; ULONG ExtraInformation; } RAWKEYBOARD;
typedef struct { RAWINPUTHEADER header; union { RAWMOUSE mouse; RAWKEYBOARD keyboard; } data; } RAWINPUT;
_Static_assert(sizeof(RAWINPUTHEADER) == 24, "RAWINPUTHEADER");
_Static_assert(sizeof(RAWMOUSE) == 24, "RAWMOUSE");
_Static_assert(sizeof(RAWKEYBOARD) == 16, "RAWKEYBOARD");
_Static_assert(sizeof(RAWINPUTDEVICE) == 16, "RAWINPUTDEVICE");

static HWND raw_mouse_target, raw_kbd_target;
static int raw_mouse_on, raw_kbd_on;

#define RING 2048
static struct { uint32_t handle; RAWINPUT ri; } ring[RING];
static uint32_t ring_seq;
static pthread_mutex_t rmu = PTHREAD_MUTEX_INITIALIZER;

/* per source device: relative or absolute valuators, last absolute values, fractions not yet sent */
static struct { int known, absolute; double last[2]; int have_last; double frac[2]; } devs[256];

/* ---------------------------------------------------------------- event thread */

static pthread_t ev_thread;
static int ev_started;

static void wake(void)
{
    char c = 1;
    if (wake_fd[1] >= 0 && write(wake_fd[1], &c, 1) < 0) { /* full pipe: already awake */ }
}

static void store_and_post(HWND target, RAWINPUT *ri)
{
    pthread_mutex_lock(&rmu);
    uint32_t h = (++ring_seq & 0x7fffffff);
    if (!h) h = ++ring_seq & 0x7fffffff;
    ring[h % RING].handle = h;
    ring[h % RING].ri = *ri;
    pthread_mutex_unlock(&rmu);
    post(edpy, e_post, target, WM_INPUT, 0 /* RIM_INPUT */, (intptr_t)h);
}

static void raw_key(XIRawEvent *re, int up)
{
    if (!raw_kbd_on || !raw_kbd_target) return;
    KeySym ks = XkbKeycodeToKeysym(rdpy, (KeyCode)re->detail, 0, 0);
    int row = keysym_row(ks);
    RAWINPUT ri;
    memset(&ri, 0, sizeof ri);
    ri.header.dwType = RIM_TYPEKEYBOARD;
    ri.header.dwSize = sizeof(RAWINPUTHEADER) + sizeof(RAWKEYBOARD);
    ri.header.hDevice = (HANDLE)re->sourceid;
    if (row >= 0) {
        ri.data.keyboard.MakeCode = keys[row].scan;
        ri.data.keyboard.VKey = keys[row].vk;
        if (keys[row].ext == 1) ri.data.keyboard.Flags |= 2;       /* RI_KEY_E0 */
        if (keys[row].ext == 2) ri.data.keyboard.Flags |= 4;       /* RI_KEY_E1 */
    } else {
        ri.data.keyboard.VKey = 0xFF;                               /* no Windows key for it */
    }
    if (up) ri.data.keyboard.Flags |= 1;                            /* RI_KEY_BREAK */
    ri.data.keyboard.Message = up ? WM_KEYUP : WM_KEYDOWN;
    store_and_post(raw_kbd_target, &ri);
}

static void raw_mouse_init(RAWINPUT *ri, XIRawEvent *re)
{
    memset(ri, 0, sizeof *ri);
    ri->header.dwType = RIM_TYPEMOUSE;
    ri->header.dwSize = sizeof(RAWINPUTHEADER) + sizeof(RAWMOUSE);
    ri->header.hDevice = (HANDLE)re->sourceid;
}

static void raw_button(XIRawEvent *re, int up)
{
    if (!raw_mouse_on || !raw_mouse_target) return;
    static const USHORT down_flag[10] = {0, 0x1, 0x10, 0x4, 0, 0, 0, 0, 0x40, 0x100};
    RAWINPUT ri;
    raw_mouse_init(&ri, re);
    int b = re->detail;
    if (b == 4 || b == 5) {
        if (up) return;                                             /* a wheel notch is one press */
        ri.data.mouse.u.s.usButtonFlags = 0x400;                    /* RI_MOUSE_WHEEL */
        ri.data.mouse.u.s.usButtonData = (USHORT)(b == 4 ? 120 : -120);
    } else if (b >= 1 && b <= 9 && down_flag[b]) {
        ri.data.mouse.u.s.usButtonFlags = up ? down_flag[b] << 1 : down_flag[b];
    } else return;
    store_and_post(raw_mouse_target, &ri);
}

static void raw_motion(XIRawEvent *re)
{
    if (!raw_mouse_on || !raw_mouse_target) return;
    int src = re->sourceid & 255;
    if (!devs[src].known) {
        int n = 0;
        XIDeviceInfo *info = XIQueryDevice(rdpy, re->sourceid, &n);
        devs[src].known = 1;
        for (int i = 0; info && i < info[0].num_classes; i++) {
            XIAnyClassInfo *c = info[0].classes[i];
            if (c->type == XIValuatorClass && ((XIValuatorClassInfo *)c)->number == 0)
                devs[src].absolute = ((XIValuatorClassInfo *)c)->mode == XIModeAbsolute;
        }
        if (info) XIFreeDeviceInfo(info);
    }
    double v[2] = {0, 0};
    int has[2] = {0, 0};
    double *val = re->raw_values;
    for (int i = 0; i < re->valuators.mask_len * 8; i++) {
        if (!XIMaskIsSet(re->valuators.mask, i)) continue;
        if (i < 2) { v[i] = *val; has[i] = 1; }
        val++;
    }
    double d[2];
    for (int a = 0; a < 2; a++) {
        if (!has[a]) { d[a] = 0; continue; }
        if (devs[src].absolute) {
            d[a] = devs[src].have_last ? v[a] - devs[src].last[a] : 0;
            devs[src].last[a] = v[a];
        } else d[a] = v[a];
    }
    if (has[0] && has[1]) devs[src].have_last = 1;
    LONG out[2];
    for (int a = 0; a < 2; a++) {
        double t = d[a] + devs[src].frac[a];
        out[a] = (LONG)lround(t);
        devs[src].frac[a] = t - out[a];
    }
    if (!out[0] && !out[1]) return;
    RAWINPUT ri;
    raw_mouse_init(&ri, re);                                        /* usFlags 0: MOUSE_MOVE_RELATIVE */
    ri.data.mouse.lLastX = out[0];
    ri.data.mouse.lLastY = out[1];
    store_and_post(raw_mouse_target, &ri);
}

static void handle_event(XEvent *ev)
{
    if (ev->type == KeyPress || ev->type == KeyRelease) {
        unsigned st = ev->xkey.state & HOTKEY_STATE;
        for (int i = 0; i < 64; i++) {
            struct hotkey *h = &hk[i];
            if (!h->used || h->kc != ev->xkey.keycode) continue;
            if (ev->type == KeyRelease) { h->down = 0; continue; }
            if (st != h->xmods) continue;
            int again = h->down;
            h->down = 1;
            if (again && (h->mods & MOD_NOREPEAT)) continue;
            post(edpy, e_post, h->hwnd, WM_HOTKEY, (uintptr_t)h->id, (intptr_t)(((h->vk & 0xFFFF) << 16) | (h->mods & 0xF)));
        }
        return;
    }
    if (ev->type == GenericEvent && ev->xcookie.extension == xi_opcode && XGetEventData(rdpy, &ev->xcookie)) {
        XIRawEvent *re = ev->xcookie.data;
        switch (ev->xcookie.evtype) {
        case XI_RawKeyPress: raw_key(re, 0); break;
        case XI_RawKeyRelease: raw_key(re, 1); break;
        case XI_RawButtonPress: raw_button(re, 0); break;
        case XI_RawButtonRelease: raw_button(re, 1); break;
        case XI_RawMotion: raw_motion(re); break;
        }
        XFreeEventData(rdpy, &ev->xcookie);
    }
}

static void *event_loop(void *arg)
{
    (void)arg;
    for (;;) {
        pthread_mutex_lock(&emu);
        /* XPending flushes what the handlers sent; xcb may read input while it writes, so the
           loop ends only after a pass with nothing pending on either connection */
        XEvent ev;
        int more;
        do {
            more = 0;
            while (XPending(edpy)) { XNextEvent(edpy, &ev); handle_event(&ev); more = 1; }
            while (XPending(rdpy)) { XNextEvent(rdpy, &ev); handle_event(&ev); more = 1; }
        } while (more);
        pthread_mutex_unlock(&emu);
        struct pollfd p[3] = {{ConnectionNumber(edpy), POLLIN, 0}, {ConnectionNumber(rdpy), POLLIN, 0}, {wake_fd[0], POLLIN, 0}};
        if (poll(p, 3, -1) < 0) continue;
        if (p[2].revents & POLLIN) { char buf[64]; if (read(wake_fd[0], buf, sizeof buf) < 0) { } }
    }
    return NULL;
}

/* Locks the event display (starting its thread the first time); NULL when there is no X display. */
static Display *ed_lock(void)
{
    pthread_once(&g_once, open_displays);
    if (!edpy) return NULL;
    pthread_mutex_lock(&emu);
    ensure_handler();
    t_xerr = 0;
    if (!ev_started) {
        if (pipe(wake_fd) == 0) {
            int b;
            XkbSetDetectableAutoRepeat(edpy, True, &b);
            ev_started = pthread_create(&ev_thread, NULL, event_loop, NULL) == 0;
            if (ev_started) pthread_detach(ev_thread);
        }
    }
    return edpy;
}
static void ed_unlock(void) { pthread_mutex_unlock(&emu); wake(); }

/* ---------------------------------------------------------------- exports: hotkeys */

EXPORT WINBOOL RegisterHotKey(HWND hwnd, int id, UINT mods, UINT vk)
{
    Display *d = ed_lock();
    if (!d) return 0;
    WINBOOL ok = 0;
    unsigned xm = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) |
                  (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    KeySym ks = vk_to_keysym(vk, 0);
    KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(d, ks);
    int slot = -1;
    for (int i = 0; i < 64; i++) {
        if (hk[i].used && hk[i].kc == kc && hk[i].xmods == xm) { slot = -2; break; }   /* already registered */
        if (!hk[i].used && slot == -1) slot = i;
    }
    if (kc && slot >= 0) {
        Window root = DefaultRootWindow(d);
        for (int v = 0; v < 4; v++) XGrabKey(d, kc, xm | lock_variants[v], root, False, GrabModeAsync, GrabModeAsync);
        XSync(d, False);
        if (t_xerr) {                                                  /* another client owns the key */
            for (int v = 0; v < 4; v++) XUngrabKey(d, kc, xm | lock_variants[v], root);
            XSync(d, False);
        } else {
            hk[slot] = (struct hotkey){hwnd, id, mods, vk, kc, xm, 0, 1};
            ok = 1;
        }
    }
    ed_unlock();
    return ok;
}

EXPORT WINBOOL UnregisterHotKey(HWND hwnd, int id)
{
    Display *d = ed_lock();
    if (!d) return 0;
    WINBOOL ok = 0;
    for (int i = 0; i < 64; i++) {
        if (!hk[i].used || hk[i].hwnd != hwnd || hk[i].id != id) continue;
        for (int v = 0; v < 4; v++) XUngrabKey(d, hk[i].kc, hk[i].xmods | lock_variants[v], DefaultRootWindow(d));
        hk[i].used = 0;
        ok = 1;
    }
    XSync(d, False);
    ed_unlock();
    return ok;
}

/* ---------------------------------------------------------------- exports: messages */

EXPORT LRESULT SendMessage(HWND hwnd, UINT msg, WPARAM w, LPARAM l)
{
    Display *d = cd_lock();
    if (!d) return 0;
    post(d, c_post, hwnd, msg, w, l);
    XFlush(d);
    cd_unlock();
    return 0;
}

/* ---------------------------------------------------------------- exports: SendInput */

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
typedef struct { LONG dx, dy; DWORD mouseData, dwFlags, time; ULONG_PTR dwExtraInfo; } MOUSEINPUT;
typedef struct { WORD wVk, wScan; DWORD dwFlags, time; ULONG_PTR dwExtraInfo; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
_Static_assert(sizeof(INPUT) == 40, "INPUT");

static void click(Display *d, unsigned button, int down) { XTestFakeButtonEvent(d, button, down, CurrentTime); }

static int send_mouse(Display *d, const MOUSEINPUT *m)
{
    DWORD f = m->dwFlags;
    if (f & 0x0001) XTestFakeRelativeMotionEvent(d, m->dx, m->dy, CurrentTime);   /* MOUSEEVENTF_MOVE */
    if (f & 0x0002) click(d, 1, 1);
    if (f & 0x0004) click(d, 1, 0);
    if (f & 0x0008) click(d, 3, 1);
    if (f & 0x0010) click(d, 3, 0);
    if (f & 0x0020) click(d, 2, 1);
    if (f & 0x0040) click(d, 2, 0);
    if (f & 0x0180) {                                                  /* XDOWN / XUP: XBUTTON1 -> 8, XBUTTON2 -> 9 */
        unsigned b = (m->mouseData & 2) ? 9 : 8;
        if (f & 0x0080) click(d, b, 1);
        if (f & 0x0100) click(d, b, 0);
    }
    if (f & 0x0800) {                                                  /* WHEEL: one notch per 120 */
        int delta = (int32_t)m->mouseData;
        int n = abs(delta) / 120;
        if (!n && delta) n = 1;
        unsigned b = delta > 0 ? 4 : 5;
        for (int i = 0; i < n; i++) { click(d, b, 1); click(d, b, 0); }
    }
    return 1;
}

static int send_key(Display *d, const KEYBDINPUT *k)
{
    DWORD f = k->dwFlags;
    int ext = f & 0x1, up = (f & 0x2) != 0;                            /* EXTENDEDKEY, KEYUP */
    KeySym ks = vk_to_keysym(k->wVk, ext);
    KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(d, ks);
    if (!kc) return 0;
    XTestFakeKeyEvent(d, kc, !up, CurrentTime);
    return 1;
}

EXPORT UINT SendInput(UINT n, const INPUT *in, int cb)
{
    if (cb != (int)sizeof(INPUT) || !in) return 0;
    Display *d = cd_lock();
    if (!d) return 0;
    UINT sent = 0;
    for (UINT i = 0; i < n; i++) {
        if (in[i].type == INPUT_MOUSE) sent += send_mouse(d, &in[i].u.mi);
        else if (in[i].type == INPUT_KEYBOARD) sent += send_key(d, &in[i].u.ki);
    }
    XSync(d, False);
    cd_unlock();
    return sent;
}

/* MAPVK_VK_TO_VSC (0) only; 0 when there is no translation */
EXPORT UINT MapVirtualKeyW(UINT code, UINT type)
{
    if (type == 0)
        for (size_t i = 0; i < NKEYS; i++) if (keys[i].vk == code) return keys[i].scan;
    return 0;
}

/* ---------------------------------------------------------------- exports: windows */

/* the child of the root that holds w (the top-level window), or 0 */
static Window toplevel_of(Display *d, Window w)
{
    Window root = DefaultRootWindow(d);
    while (w && w != root) {
        Window r, parent, *kids = NULL;
        unsigned n;
        if (!XQueryTree(d, w, &r, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

EXPORT HWND GetForegroundWindow(void)
{
    Display *d = cd_lock();
    if (!d) return 0;
    Window w = 0, top = 0;
    int revert;
    XGetInputFocus(d, &w, &revert);
    if (w == PointerRoot || w == DefaultRootWindow(d)) {              /* keys go to the window under the pointer */
        Window r, child = 0;
        int rx, ry, wx, wy;
        unsigned m;
        XQueryPointer(d, DefaultRootWindow(d), &r, &child, &rx, &ry, &wx, &wy, &m);
        top = child;
    } else if (w != None) top = toplevel_of(d, w);
    XSync(d, False);
    if (t_xerr) top = 0;
    cd_unlock();
    return (HWND)top;
}

static int read_pid(Display *d, Window w)
{
    Atom type;
    int fmt;
    unsigned long n, after;
    unsigned char *p = NULL;
    int pid = 0;
    if (XGetWindowProperty(d, w, c_pid, 0, 1, False, XA_CARDINAL, &type, &fmt, &n, &after, &p) == Success &&
        p && type == XA_CARDINAL && fmt == 32 && n == 1)
        pid = (int)*(unsigned long *)p;
    if (p) XFree(p);
    return pid;
}

/* breadth-first through the children (a window manager's frame holds the client) */
static int pid_below(Display *d, Window w, int depth)
{
    Window r, parent, *kids = NULL;
    unsigned n;
    int pid = 0;
    if (depth > 3 || !XQueryTree(d, w, &r, &parent, &kids, &n)) return 0;
    for (unsigned i = 0; i < n && !pid; i++) pid = read_pid(d, kids[i]);
    for (unsigned i = 0; i < n && !pid; i++) pid = pid_below(d, kids[i], depth + 1);
    if (kids) XFree(kids);
    return pid;
}

/* X-Resource 1.2 QueryClientIds: the pid of the local client that created w */
static int pid_of_client(Display *dpy, Window w)
{
    int op, ev, er, pid = 0;
    if (!XQueryExtension(dpy, "X-Resource", &op, &ev, &er)) return 0;
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    LockDisplay(dpy);
    GetReq(XResQueryClientIds, req);
    req->reqType = op;
    req->XResReqType = X_XResQueryClientIds;
    req->length += 2;
    req->numSpecs = 1;
    long spec[2] = {(long)w, X_XResLocalClientPIDMask};         /* Data32 packs longs into CARD32s */
    Data32(dpy, spec, 8);
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse)) {
        long left = (long)rep.length * 4;
        for (CARD32 i = 0; i < rep.numIds && left >= 12; i++) {
            CARD32 hdr[3], v;                                          /* spec {client, mask}, value length in bytes */
            _XRead(dpy, (char *)hdr, 12);
            left -= 12;
            if (hdr[2] != 4 || left < 4) break;
            _XRead(dpy, (char *)&v, 4);
            left -= 4;
            if (hdr[1] & X_XResLocalClientPIDMask) pid = (int)v;
        }
        if (left > 0) _XEatData(dpy, left);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid_out)
{
    int pid = 0;
    Display *d = hwnd ? cd_lock() : NULL;
    if (d) {
        Window root = DefaultRootWindow(d);
        for (Window w = hwnd; w && w != root && !pid;) {                /* the window and its parents */
            pid = read_pid(d, w);
            Window r, parent, *kids = NULL;
            unsigned n;
            if (!XQueryTree(d, w, &r, &parent, &kids, &n)) break;
            if (kids) XFree(kids);
            w = parent;
        }
        if (!pid && !t_xerr) pid = pid_below(d, hwnd, 0);
        if (!pid && !t_xerr) pid = pid_of_client(d, hwnd);
        XSync(d, False);
        if (t_xerr) pid = 0;
        cd_unlock();
    }
    if (pid_out) *pid_out = (DWORD)pid;
    return (DWORD)pid;                                                 /* no threads here: the pid stands for it */
}

EXPORT WINBOOL SetForegroundWindow(HWND hwnd)
{
    if (!hwnd) return 0;
    Display *d = cd_lock();
    if (!d) return 0;
    Window top = toplevel_of(d, hwnd);
    if (top) {
        XEvent ev;                                                     /* for a window manager, if there is one */
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = top;
        ev.xclient.message_type = c_active;
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = 2;
        ev.xclient.data.l[1] = CurrentTime;
        XSendEvent(d, DefaultRootWindow(d), False, SubstructureRedirectMask | SubstructureNotifyMask, &ev);
        XRaiseWindow(d, top);
    }
    XSetInputFocus(d, hwnd, RevertToPointerRoot, CurrentTime);
    XSync(d, False);
    WINBOOL ok = top && !t_xerr;
    cd_unlock();
    return ok;
}

/* ---------------------------------------------------------------- exports: raw input */

EXPORT WINBOOL RegisterRawInputDevices(const RAWINPUTDEVICE *devs_in, UINT n, UINT cb)
{
    if (!devs_in || cb != sizeof(RAWINPUTDEVICE)) return 0;
    Display *d = ed_lock();
    if (!d) return 0;
    WINBOOL ok = 1;
    if (xi_opcode < 0) {
        int ev, er, major = 2, minor = 2;
        if (!XQueryExtension(rdpy, "XInputExtension", &xi_opcode, &ev, &er) || XIQueryVersion(rdpy, &major, &minor) != Success)
            xi_opcode = -1;
    }
    if (xi_opcode < 0) ok = 0;
    for (UINT i = 0; ok && i < n; i++) {
        const RAWINPUTDEVICE *r = &devs_in[i];
        if (r->usUsagePage != 1) continue;                             /* generic desktop only */
        int remove = (r->dwFlags & RIDEV_REMOVE) != 0;
        if (r->usUsage == 2) { raw_mouse_on = !remove; raw_mouse_target = remove ? 0 : r->hwndTarget; }
        if (r->usUsage == 6) { raw_kbd_on = !remove; raw_kbd_target = remove ? 0 : r->hwndTarget; }
    }
    if (ok) {
        unsigned char m[XIMaskLen(XI_LASTEVENT)];
        memset(m, 0, sizeof m);
        if (raw_kbd_on) { XISetMask(m, XI_RawKeyPress); XISetMask(m, XI_RawKeyRelease); }
        if (raw_mouse_on) { XISetMask(m, XI_RawMotion); XISetMask(m, XI_RawButtonPress); XISetMask(m, XI_RawButtonRelease); }
        XIEventMask em = {XIAllMasterDevices, sizeof m, m};
        XISelectEvents(rdpy, DefaultRootWindow(rdpy), &em, 1);
        XSync(rdpy, False);
        ok = !t_xerr;
    }
    ed_unlock();
    return ok;
}

EXPORT UINT GetRawInputData(uintptr_t handle, UINT cmd, void *data, UINT *size, UINT header_size)
{
    if (!size || header_size != sizeof(RAWINPUTHEADER) || cmd != RID_INPUT) return (UINT)-1;
    RAWINPUT ri;
    pthread_mutex_lock(&rmu);
    uint32_t h = (uint32_t)handle;
    int found = h && ring[h % RING].handle == h;
    if (found) ri = ring[h % RING].ri;
    pthread_mutex_unlock(&rmu);
    if (!found) return (UINT)-1;
    UINT need = ri.header.dwSize;
    if (!data) { *size = need; return 0; }
    if (*size < need) { *size = need; return (UINT)-1; }
    memcpy(data, &ri, need);
    return need;
}

/* ---------------------------------------------------------------- exports: display mode */

typedef struct {
    char dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    LONG dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    WORD dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEA;
_Static_assert(sizeof(DEVMODEA) == 156, "DEVMODEA");

EXPORT WINBOOL EnumDisplaySettings(const char *device, DWORD mode, DEVMODEA *dm)
{
    (void)device;
    if (!dm || mode != (DWORD)-1) return 0;                            /* only ENUM_CURRENT_SETTINGS */
    Display *d = cd_lock();
    if (!d) return 0;
    int s = DefaultScreen(d);
    dm->dmPelsWidth = DisplayWidth(d, s);
    dm->dmPelsHeight = DisplayHeight(d, s);
    dm->dmBitsPerPel = DefaultDepth(d, s);
    dm->dmDisplayFrequency = 0;                                        /* X gives no rate: hardware default */
    dm->dmFields = 0x00040000 | 0x00080000 | 0x00100000;               /* BITSPERPEL | PELSWIDTH | PELSHEIGHT */
    cd_unlock();
    return 1;
}
