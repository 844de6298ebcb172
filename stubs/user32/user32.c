/*
 * Stand-in for Windows' user32.dll under Mono/X11 (not Windows): built as
 * libuser32.so, which Mono loads for DllImport("user32.dll"). It covers only
 * the calls SottoVox makes, using Xlib and XTest:
 *
 *   RegisterHotKey           - XGrabKey on the root window (also with NumLock/CapsLock);
 *                              a listener thread ends the grab the press starts and posts WM_HOTKEY
 *                              to hWnd as a Mono "_SWF_PostMessageAtom" ClientMessage. FALSE if
 *                              the chord is taken.
 *   UnregisterHotKey         - XUngrabKey and forget the registration.
 *   SetWindowPos             - raises hWnd and its ancestors (move/size are ignored).
 *   GetForegroundWindow      - the X input focus window (0 for None/PointerRoot).
 *   GetWindowThreadProcessId - _NET_WM_PID of the window or its nearest ancestor that has it.
 *   SendInput                - keyboard input only, faked with XTest: virtual keys, and
 *                              KEYEVENTF_UNICODE characters (a spare keycode is remapped
 *                              for characters missing from the keymap).
 *
 * Windows types: BOOL = int, UINT = unsigned int, HWND = intptr_t (an X window id), DWORD = uint32_t.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_HOTKEY 0x0312
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define SWP_NOZORDER 0x4

/* ---- X error trap: catches errors on one of our displays, passes others on ---- */

static pthread_mutex_t trap_mu = PTHREAD_MUTEX_INITIALIZER;
static Display *trap_dpy;
static int trap_err;
static XErrorHandler trap_prev;

static int trap_handler(Display *d, XErrorEvent *e)
{
    if (d == trap_dpy) {
        if (!trap_err) trap_err = e->error_code;
        return 0;
    }
    return trap_prev ? trap_prev(d, e) : 0;   /* someone else's display (e.g. Mono's) */
}

static void trap_begin(Display *d)
{
    pthread_mutex_lock(&trap_mu);
    XSync(d, False);
    trap_dpy = d;
    trap_err = 0;
    trap_prev = XSetErrorHandler(trap_handler);
}

/* Returns the first X error code seen since trap_begin, or 0. */
static int trap_end(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(trap_prev);
    trap_dpy = NULL;
    int err = trap_err;
    pthread_mutex_unlock(&trap_mu);
    return err;
}

/* ---- Virtual keys -> keysyms ---- */

static KeySym vk_keysym(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    }
    return NoSymbol;
}

/* ---- Hotkeys: grabs and the listener live on one display of their own ---- */

typedef struct { intptr_t hwnd; int id; KeyCode kc; unsigned int mods; } HotKey;

static pthread_mutex_t hk_mu = PTHREAD_MUTEX_INITIALIZER;
static Display *hk_dpy;
static Atom post_atom;
static unsigned int numlock_mask = Mod2Mask;
static HotKey hotkeys[64];
static int n_hotkeys;

/* The mask bits a hotkey cares about; lock bits are ignored. */
#define CHORD_MASK (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

static void find_numlock(Display *d)
{
    KeyCode nl = XKeysymToKeycode(d, XK_Num_Lock);
    XModifierKeymap *mm = XGetModifierMapping(d);
    if (!mm) return;
    for (int m = 0; m < 8; m++)
        for (int k = 0; k < mm->max_keypermod; k++)
            if (nl && mm->modifiermap[m * mm->max_keypermod + k] == nl)
                numlock_mask = 1u << m;
    XFreeModifiermap(mm);
}

/* Posts WM_HOTKEY the way Mono's X11 PostMessage does. Caller holds hk_mu. */
static void post_hotkey(intptr_t hwnd, int id)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.display = hk_dpy;
    ev.xclient.window = (Window)hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)hwnd;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = id;     /* wParam */
    ev.xclient.data.l[3] = 0;      /* lParam */
    trap_begin(hk_dpy);            /* the window may be gone: ignore BadWindow */
    XSendEvent(hk_dpy, (Window)hwnd, False, NoEventMask, &ev);
    trap_end(hk_dpy);
}

static void *listener(void *arg)
{
    (void)arg;
    struct pollfd pfd = { ConnectionNumber(hk_dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&hk_mu);
        while (XPending(hk_dpy)) {
            XEvent ev;
            XNextEvent(hk_dpy, &ev);
            if (ev.type != KeyPress) continue;
            /* A Windows hotkey holds no keyboard grab: end the one the key grab started, so keys
               the program sends in answer reach the focused window. */
            XUngrabKeyboard(hk_dpy, ev.xkey.time);
            XFlush(hk_dpy);
            unsigned int mods = ev.xkey.state & CHORD_MASK;
            for (int i = 0; i < n_hotkeys; i++)
                if (hotkeys[i].kc == ev.xkey.keycode && hotkeys[i].mods == mods && hotkeys[i].hwnd)
                    post_hotkey(hotkeys[i].hwnd, hotkeys[i].id);
        }
        pthread_mutex_unlock(&hk_mu);
        poll(&pfd, 1, 200);   /* wake on X input, or recheck every 200 ms */
    }
    return NULL;
}

/* Opens the hotkey display and starts the listener once. Caller holds hk_mu. */
static int hk_init(void)
{
    if (hk_dpy) return 1;
    XInitThreads();
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    hk_dpy = d;
    post_atom = XInternAtom(d, "_SWF_PostMessageAtom", False);
    find_numlock(d);
    pthread_t t;
    if (pthread_create(&t, NULL, listener, NULL) != 0) {
        XCloseDisplay(d);
        hk_dpy = NULL;
        return 0;
    }
    pthread_detach(t);
    return 1;
}

/* Grabs (or ungrabs) a chord with every CapsLock/NumLock combination. */
static void grab_all(KeyCode kc, unsigned int mods, int grab)
{
    Window root = DefaultRootWindow(hk_dpy);
    unsigned int locks[4] = { 0, LockMask, numlock_mask, LockMask | numlock_mask };
    for (int i = 0; i < 4; i++) {
        if (grab)
            XGrabKey(hk_dpy, kc, mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(hk_dpy, kc, mods | locks[i], root);
    }
}

int RegisterHotKey(intptr_t hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    int ok = 0;
    pthread_mutex_lock(&hk_mu);
    if (!hk_init() || n_hotkeys == (int)(sizeof hotkeys / sizeof hotkeys[0]))
        goto out;

    KeySym ks = vk_keysym(vk);
    KeyCode kc = ks ? XKeysymToKeycode(hk_dpy, ks) : 0;
    if (!kc) goto out;

    unsigned int mods = 0;
    if (fsModifiers & MOD_ALT) mods |= Mod1Mask;
    if (fsModifiers & MOD_CONTROL) mods |= ControlMask;
    if (fsModifiers & MOD_SHIFT) mods |= ShiftMask;
    if (fsModifiers & MOD_WIN) mods |= Mod4Mask;

    /* As on Windows, a chord this process already holds cannot be registered again. */
    for (int i = 0; i < n_hotkeys; i++)
        if (hotkeys[i].kc == kc && hotkeys[i].mods == mods) goto out;

    trap_begin(hk_dpy);
    grab_all(kc, mods, 1);
    int err = trap_end(hk_dpy);
    if (err) {                     /* BadAccess: another client holds the chord */
        trap_begin(hk_dpy);
        grab_all(kc, mods, 0);     /* drop any lock variants that did succeed */
        trap_end(hk_dpy);
        goto out;
    }
    hotkeys[n_hotkeys++] = (HotKey){ hWnd, id, kc, mods };
    ok = 1;
out:
    pthread_mutex_unlock(&hk_mu);
    return ok;
}

int UnregisterHotKey(intptr_t hWnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&hk_mu);
    for (int i = 0; hk_dpy && i < n_hotkeys; i++) {
        if (hotkeys[i].hwnd != hWnd || hotkeys[i].id != id) continue;
        trap_begin(hk_dpy);
        grab_all(hotkeys[i].kc, hotkeys[i].mods, 0);
        trap_end(hk_dpy);
        hotkeys[i] = hotkeys[--n_hotkeys];
        found = 1;
        break;
    }
    pthread_mutex_unlock(&hk_mu);
    return found;
}

/* ---- Everything else shares a second display, opened lazily ---- */

static pthread_mutex_t in_mu = PTHREAD_MUTEX_INITIALIZER;
static Display *in_dpy;

/* Caller holds in_mu. */
static Display *in_display(void)
{
    if (!in_dpy) {
        XInitThreads();
        in_dpy = XOpenDisplay(NULL);
    }
    return in_dpy;
}

int SetWindowPos(intptr_t hWnd, intptr_t after, int x, int y, int cx, int cy, unsigned int flags)
{
    (void)after; (void)x; (void)y; (void)cx; (void)cy;
    pthread_mutex_lock(&in_mu);
    Display *d = in_display();
    int err = 1;
    if (d && hWnd) {
        trap_begin(d);
        /* Mono's Handle can be an inner window, so raise each ancestor up to the top level. */
        Window w = (Window)hWnd, root = 0, parent, *kids;
        unsigned int n;
        while (w && !(flags & SWP_NOZORDER)) {
            XRaiseWindow(d, w);
            if (!XQueryTree(d, w, &root, &parent, &kids, &n)) break;
            if (kids) XFree(kids);
            if (parent == root) break;
            w = parent;
        }
        err = trap_end(d);
    }
    pthread_mutex_unlock(&in_mu);
    return err == 0;
}

intptr_t GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    pthread_mutex_lock(&in_mu);
    Display *d = in_display();
    if (d) XGetInputFocus(d, &focus, &revert);
    pthread_mutex_unlock(&in_mu);
    if (focus == None || focus == PointerRoot) return 0;
    return (intptr_t)focus;
}

uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *lpdwProcessId)
{
    uint32_t pid = 0;
    pthread_mutex_lock(&in_mu);
    Display *d = in_display();
    if (d && hWnd) {
        Atom pid_atom = XInternAtom(d, "_NET_WM_PID", False);
        trap_begin(d);
        Window w = (Window)hWnd, root, parent, *kids;
        unsigned int n;
        while (w && !pid) {
            Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
            if (XGetWindowProperty(d, w, pid_atom, 0, 1, False, XA_CARDINAL, &type, &format,
                                   &count, &after, &data) == Success && data) {
                if (type == XA_CARDINAL && format == 32 && count == 1)
                    pid = (uint32_t)*(unsigned long *)data;   /* format 32 is returned as longs */
                XFree(data);
            }
            if (pid || !XQueryTree(d, w, &root, &parent, &kids, &n)) break;
            if (kids) XFree(kids);
            w = (parent == root) ? 0 : parent;
        }
        trap_end(d);
    }
    pthread_mutex_unlock(&in_mu);
    if (lpdwProcessId) *lpdwProcessId = pid;
    return pid;   /* no thread ids on X: the pid stands in, 0 if unknown */
}

/* ---- SendInput ---- */

/* Keymap snapshot and the spare (symbol-less) keycodes used for missing characters. */
static KeySym *kmap;
static int kmin, kmax, kper;
static KeyCode spares[16];
static int n_spares;

static void load_keymap(Display *d)
{
    if (kmap) XFree(kmap);
    XDisplayKeycodes(d, &kmin, &kmax);
    kmap = XGetKeyboardMapping(d, kmin, kmax - kmin + 1, &kper);
    n_spares = 0;
    for (int kc = kmax; kc >= kmin && n_spares < 16; kc--) {   /* highest empty keycodes first */
        int empty = 1;
        for (int c = 0; c < kper; c++)
            if (kmap[(kc - kmin) * kper + c] != NoSymbol) empty = 0;
        if (empty) spares[n_spares++] = kc;
    }
}

/* Finds a keycode with ks unshifted (column 0) or shifted (column 1). */
static KeyCode find_key(KeySym ks, int *shift)
{
    for (int col = 0; col < 2 && col < kper; col++)
        for (int kc = kmin; kc <= kmax; kc++)
            if (kmap[(kc - kmin) * kper + col] == ks) {
                *shift = col;
                return kc;
            }
    return 0;
}

static void set_spare(Display *d, KeyCode kc, KeySym ks)
{
    KeySym row[8] = { 0 };
    int per = kper < 8 ? kper : 8;
    row[0] = ks;
    if (per > 1) row[1] = ks;   /* same symbol shifted or not */
    XChangeKeyboardMapping(d, kc, per, row, 1);
}

/* Typing state within one SendInput call: which spare keycodes hold which keysyms. */
static KeySym spare_ks[16];
static int spares_used;

#define REMAP_SETTLE_US 50000   /* lets the target read a key before its keycode is remapped */

static void release_spares(Display *d)
{
    if (!spares_used) return;
    XSync(d, False);
    usleep(REMAP_SETTLE_US);
    for (int i = 0; i < spares_used; i++) set_spare(d, spares[i], NoSymbol);
    XSync(d, False);
    spares_used = 0;
}

/* Types one Unicode code point. Returns 0 if it could not be typed. */
static int type_char(Display *d, uint32_t cp)
{
    KeySym ks;
    if (cp == '\n' || cp == '\r') ks = XK_Return;
    else if (cp == '\t') ks = XK_Tab;
    else if (cp == 0x08) ks = XK_BackSpace;
    else if (cp < 0x20 || (cp >= 0x7f && cp < 0xa0)) return 0;
    else ks = cp < 0x100 ? cp : 0x1000000 + cp;

    int shift = 0;
    KeyCode kc = find_key(ks, &shift);
    if (!kc) {
        /* Not on the keyboard: borrow a spare keycode (reused if already holding ks). */
        for (int i = 0; i < spares_used; i++)
            if (spare_ks[i] == ks) kc = spares[i];
        if (!kc) {
            if (!n_spares) return 0;
            if (spares_used == n_spares) release_spares(d);   /* all busy: wait, then recycle */
            spare_ks[spares_used] = ks;
            kc = spares[spares_used++];
            set_spare(d, kc, ks);
            XSync(d, False);
        }
    }
    KeyCode shift_kc = XKeysymToKeycode(d, XK_Shift_L);
    if (shift && shift_kc) XTestFakeKeyEvent(d, shift_kc, True, CurrentTime);
    XTestFakeKeyEvent(d, kc, True, CurrentTime);
    XTestFakeKeyEvent(d, kc, False, CurrentTime);
    if (shift && shift_kc) XTestFakeKeyEvent(d, shift_kc, False, CurrentTime);
    return 1;
}

/*
 * INPUT as Windows lays it out: DWORD type, then the union at pointer alignment
 * (offset 8 on 64-bit). KEYBDINPUT: WORD wVk, WORD wScan, DWORD dwFlags, DWORD time,
 * ULONG_PTR dwExtraInfo. cbSize is the stride (40 on x64).
 */
unsigned int SendInput(unsigned int cInputs, void *pInputs, int cbSize)
{
    const size_t ki = sizeof(void *);   /* offset of the union */
    unsigned int done = 0;
    uint32_t high = 0;                  /* pending UTF-16 high surrogate */
    uint32_t prev = 0;                  /* previous code point typed */

    if (!pInputs || cbSize < (int)(ki + 8)) return 0;
    pthread_mutex_lock(&in_mu);
    Display *d = in_display();
    if (!d) goto out;
    load_keymap(d);
    spares_used = 0;

    for (unsigned int i = 0; i < cInputs; i++) {
        const unsigned char *in = (const unsigned char *)pInputs + (size_t)i * cbSize;
        uint32_t type, flags;
        uint16_t vk, scan;
        memcpy(&type, in, 4);
        memcpy(&vk, in + ki, 2);
        memcpy(&scan, in + ki + 2, 2);
        memcpy(&flags, in + ki + 4, 4);
        if (type != INPUT_KEYBOARD) continue;   /* mouse/hardware input: not supported */

        if (flags & KEYEVENTF_UNICODE) {
            /* The character is typed whole on key down; key up has nothing left to do. */
            if (!(flags & KEYEVENTF_KEYUP)) {
                if (scan >= 0xD800 && scan <= 0xDBFF) {
                    high = scan;
                } else {
                    uint32_t cp = scan;
                    if (scan >= 0xDC00 && scan <= 0xDFFF && high)
                        cp = 0x10000 + ((high - 0xD800) << 10) + (scan - 0xDC00);
                    high = 0;
                    int crlf = (cp == '\n' && prev == '\r');   /* "\r\n" is one Return */
                    prev = cp;
                    if (!crlf && !type_char(d, cp)) continue;
                }
            }
            done++;
        } else {
            KeySym ks = vk_keysym(vk);
            KeyCode kc = ks ? XKeysymToKeycode(d, ks) : 0;
            if (!kc) continue;
            XTestFakeKeyEvent(d, kc, !(flags & KEYEVENTF_KEYUP), CurrentTime);
            done++;
        }
    }
    XSync(d, False);
    release_spares(d);   /* restore borrowed keycodes once the target has had time to read them */
out:
    pthread_mutex_unlock(&in_mu);
    return done;
}
