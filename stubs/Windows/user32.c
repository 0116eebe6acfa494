/* Stands in for the Windows desktop library user32.dll, which machines without Windows lack.
 * One desktop kept in memory: the Explorer shell's windows (Progman with its SHELLDLL_DefView, the
 * taskbar, and the WorkerW that Progman splits off when asked with 0x052C), this process's Unity
 * window, one monitor sized from Unity's -screen-width/-screen-height (1920x1080 without them),
 * window classes, windows, the message queue, timers and hotkeys. Nothing is drawn.
 * Calls of its own let the host or a test act as the person: StandInMouse moves the cursor and
 * holds the mouse buttons, StandInPressHotkey presses a registered hotkey, StandInChooseMenuCommand
 * picks the command the next tray menu returns (it returns none otherwise). Only the functions
 * ValraVik.Game calls are here. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef uintptr_t HWND;
typedef uintptr_t WPARAM;
typedef intptr_t LPARAM, LRESULT;
typedef LRESULT (*WNDPROC)(HWND, uint32_t, WPARAM, LPARAM);
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { HWND hwnd; uint32_t message; WPARAM wParam; LPARAM lParam; uint32_t time; POINT pt; } MSG;
typedef struct {
    uint32_t cbSize, style; WNDPROC lpfnWndProc; int32_t cbClsExtra, cbWndExtra;
    uintptr_t hInstance, hIcon, hCursor, hbrBackground; const WCHAR *lpszMenuName, *lpszClassName; uintptr_t hIconSm;
} WNDCLASSEXW;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef BOOL (*MONITORENUMPROC)(uintptr_t, uintptr_t, RECT *, LPARAM);

#define WM_QUIT 0x0012
#define WM_TIMER 0x0113
#define WM_HOTKEY 0x0312
#define SPAWN_WORKERW 0x052C
#define WS_MINIMIZE 0x20000000L
#define WS_VISIBLE 0x10000000L
#define WS_POPUP 0x80000000L
#define WS_CHILD 0x40000000L
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_SHOWWINDOW 0x40
#define SWP_HIDEWINDOW 0x80
#define DESKTOP ((HWND)0x10010)
#define MONITOR ((uintptr_t)0x10001)
#define EXPLORER_PID 4242u
#define TASKBAR 40
#define MAX 256

typedef struct {
    HWND handle, parent; WCHAR cls[64], title[64]; int tid; uint32_t pid; WNDPROC proc;
    intptr_t style, exstyle; RECT rect; /* in the parent's client coordinates */
} Window;
typedef struct Sent { int tid; HWND hwnd; uint32_t msg; WPARAM w; LPARAM l; LRESULT result; int state; struct Sent *next; } Sent;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static int ready, width = 1920, height = 1080;
static Window windows[MAX]; /* in z-order, topmost first; siblings keep their order among themselves */
static int window_count;
static HWND next_handle = 0x10020, foreground, game; /* game: this process's Unity window */
static struct { WCHAR name[64]; WNDPROC proc; } classes[64];
static int class_count;
static WCHAR atoms[64][64];
static int atom_count;
static struct { int tid; MSG msg; } posted[4096];
static int posted_count;
static Sent *sent;
static struct { HWND hwnd; uintptr_t id; uint32_t elapse; long long due; } timers[64];
static int timer_count;
static struct { HWND hwnd; int id; uint32_t mods, vk; } hotkeys[64];
static int hotkey_count;
static uintptr_t menus = 0x20000;
static int menu_command;
static POINT cursor;
static int held, unread; /* mouse buttons as virtual keys: 1 left, 2 right, 4 middle */
static __thread int quit_posted, quit_code;

static int tid(void) { return (int)syscall(SYS_gettid); }
static long long now_ms(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static void wait_until(long long ms)
{
    struct timespec t = { ms / 1000, (ms % 1000) * 1000000 };
    pthread_cond_timedwait(&changed, &lock, &t);
}
static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static void wcopy(WCHAR *dst, size_t size, const WCHAR *src)
{
    size_t n = wlen(src);
    if (n >= size) n = size - 1;
    memcpy(dst, src, n * sizeof(WCHAR));
    dst[n] = 0;
}
static void wfrom(WCHAR *dst, size_t size, const char *src) { size_t i = 0; for (; src[i] && i < size - 1; i++) dst[i] = (WCHAR)src[i]; dst[i] = 0; }
static int weq(const WCHAR *a, const WCHAR *b) { size_t n = wlen(a); return n == wlen(b) && memcmp(a, b, n * sizeof(WCHAR)) == 0; }

static Window *find(HWND h) { for (int i = 0; i < window_count; i++) if (windows[i].handle == h) return &windows[i]; return NULL; }
static int index_of(HWND h) { for (int i = 0; i < window_count; i++) if (windows[i].handle == h) return i; return -1; }

/* Moves the window at index from to index to, keeping every other window's order. */
static Window *move(int from, int to)
{
    Window w = windows[from];
    if (to > from) { memmove(&windows[from], &windows[from + 1], (size_t)(to - from) * sizeof(Window)); }
    else { memmove(&windows[to + 1], &windows[to], (size_t)(from - to) * sizeof(Window)); }
    windows[to] = w;
    return &windows[to];
}

static Window *add(int at, const char *cls, const WCHAR *wcls, HWND parent, uint32_t pid, intptr_t style, RECT rect)
{
    if (window_count == MAX) return NULL;
    Window *w = &windows[window_count++];
    memset(w, 0, sizeof *w);
    w->handle = next_handle; next_handle += 0x10;
    if (wcls) wcopy(w->cls, 64, wcls); else wfrom(w->cls, 64, cls);
    w->parent = parent; w->pid = pid; w->style = style; w->rect = rect;
    return move(window_count - 1, at);
}

static RECT screen_rect(const Window *w)
{
    RECT r = w->rect;
    const Window *p = w->parent ? find(w->parent) : NULL;
    if (p) { RECT o = screen_rect(p); r.left += o.left; r.right += o.left; r.top += o.top; r.bottom += o.top; }
    return r;
}

/* Unity's own -screen-width and -screen-height, read from the command line. */
static void read_screen(void)
{
    FILE *f = fopen("/proc/self/cmdline", "rb");
    if (!f) return;
    char buf[8192]; size_t n = fread(buf, 1, sizeof buf - 1, f); fclose(f); buf[n] = 0;
    for (size_t i = 0; i < n; i += strlen(buf + i) + 1) {
        const char *value = i + strlen(buf + i) + 1 < n ? buf + i + strlen(buf + i) + 1 : "";
        if (strcmp(buf + i, "-screen-width") == 0 && atoi(value) > 0) width = atoi(value);
        if (strcmp(buf + i, "-screen-height") == 0 && atoi(value) > 0) height = atoi(value);
    }
}

/* The desktop as a Windows session starts: the game's window on top, the taskbar, Progman holding the icons. */
static void init(void)
{
    if (ready) return;
    ready = 1;
    read_screen();
    RECT screen = { 0, 0, width, height }, bar = { 0, height - TASKBAR, width, height };
    Window *unity = add(window_count, "UnityWndClass", NULL, 0, (uint32_t)getpid(), WS_POPUP | WS_VISIBLE, screen);
    wfrom(unity->title, 64, "Rallefen Land");
    foreground = game = unity->handle;
    add(window_count, "Shell_TrayWnd", NULL, 0, EXPLORER_PID, WS_POPUP | WS_VISIBLE, bar);
    Window *progman = add(window_count, "Progman", NULL, 0, EXPLORER_PID, WS_POPUP | WS_VISIBLE, screen);
    wfrom(progman->title, 64, "Program Manager");
    HWND handle = progman->handle;
    add(window_count, "SHELLDLL_DefView", NULL, handle, EXPLORER_PID, WS_CHILD | WS_VISIBLE, screen);
    cursor.x = width / 2; cursor.y = height / 2;
}

/* What the shell's own windows answer. Progman splits off a WorkerW right behind itself, once. */
static LRESULT shell_message(Window *w, uint32_t msg)
{
    static const WCHAR progman[] = { 'P', 'r', 'o', 'g', 'm', 'a', 'n', 0 }, workerw[] = { 'W', 'o', 'r', 'k', 'e', 'r', 'W', 0 };
    if (msg != SPAWN_WORKERW || !weq(w->cls, progman) || w->parent) return 0;
    for (int i = 0; i < window_count; i++) if (!windows[i].parent && weq(windows[i].cls, workerw)) return 0;
    RECT screen = { 0, 0, width, height };
    add(index_of(w->handle) + 1, NULL, workerw, 0, EXPLORER_PID, WS_POPUP | WS_VISIBLE, screen);
    return 0;
}

/* ---- classes, windows, messages ------------------------------------------------------------- */

uint16_t RegisterClassExW(const WNDCLASSEXW *c)
{
    pthread_mutex_lock(&lock); init();
    uint16_t atom = 0;
    int i = 0;
    while (i < class_count && !weq(classes[i].name, c->lpszClassName)) i++;
    if (i == class_count && class_count < 64) {
        wcopy(classes[i].name, 64, c->lpszClassName); classes[i].proc = c->lpfnWndProc; class_count++;
        atom = (uint16_t)(0xC100 + i);
    }
    pthread_mutex_unlock(&lock);
    return atom;
}

BOOL UnregisterClassW(const WCHAR *name, uintptr_t instance)
{
    pthread_mutex_lock(&lock);
    BOOL found = 0;
    for (int i = 0; i < class_count; i++)
        if (weq(classes[i].name, name)) { classes[i] = classes[--class_count]; found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

HWND CreateWindowExW(uint32_t exstyle, const WCHAR *cls, const WCHAR *title, uint32_t style, int x, int y, int cx, int cy,
    HWND parent, uintptr_t menu, uintptr_t instance, void *param)
{
    pthread_mutex_lock(&lock); init();
    HWND h = 0;
    for (int i = 0; i < class_count; i++)
        if (weq(classes[i].name, cls)) {
            RECT r = { x, y, x + cx, y + cy };
            Window *w = add(0, NULL, cls, parent, (uint32_t)getpid(), (intptr_t)style, r);
            if (w) { wcopy(w->title, 64, title); w->tid = tid(); w->proc = classes[i].proc; w->exstyle = exstyle; h = w->handle; }
            break;
        }
    pthread_mutex_unlock(&lock);
    return h;
}

static void destroy(HWND h)
{
    for (int i = 0; i < window_count; i++) if (windows[i].parent == h) { destroy(windows[i].handle); i = -1; }
    int at = index_of(h);
    if (at < 0) return;
    memmove(&windows[at], &windows[at + 1], (size_t)(window_count - at - 1) * sizeof(Window));
    window_count--;
    for (int i = timer_count - 1; i >= 0; i--) if (timers[i].hwnd == h) timers[i] = timers[--timer_count];
    for (int i = hotkey_count - 1; i >= 0; i--) if (hotkeys[i].hwnd == h) hotkeys[i] = hotkeys[--hotkey_count];
    if (foreground == h) foreground = 0;
}

BOOL DestroyWindow(HWND h)
{
    pthread_mutex_lock(&lock);
    BOOL found = find(h) != NULL;
    destroy(h);
    pthread_mutex_unlock(&lock);
    return found;
}

LRESULT DefWindowProcW(HWND h, uint32_t msg, WPARAM w, LPARAM l) { return 0; }
BOOL TranslateMessage(const MSG *msg) { return 0; }

uint32_t RegisterWindowMessageW(const WCHAR *name)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < atom_count && !weq(atoms[i], name)) i++;
    if (i == atom_count && atom_count < 64) wcopy(atoms[atom_count++], 64, name);
    pthread_mutex_unlock(&lock);
    return i < 64 ? 0xC000u + (uint32_t)i : 0;
}

static int post(Window *w, uint32_t msg, WPARAM wp, LPARAM lp)
{
    if (!w->proc) return 1; /* the shell's and the game's windows have no queue here; the message is dropped */
    if (posted_count == 4096) return 0;
    posted[posted_count].tid = w->tid;
    posted[posted_count++].msg = (MSG){ w->handle, msg, wp, lp, (uint32_t)now_ms(), cursor };
    pthread_cond_broadcast(&changed);
    return 1;
}

BOOL PostMessageW(HWND h, uint32_t msg, WPARAM w, LPARAM l)
{
    pthread_mutex_lock(&lock); init();
    Window *win = find(h);
    BOOL ok = win && post(win, msg, w, l);
    pthread_mutex_unlock(&lock);
    return ok;
}

void PostQuitMessage(int code) { quit_posted = 1; quit_code = code; }

static void unlink_sent(Sent *s) { for (Sent **p = &sent; *p; p = &(*p)->next) if (*p == s) { *p = s->next; return; } }

/* Sent messages, then posted ones in order, then WM_QUIT, then due timers; otherwise it waits. */
int GetMessageW(MSG *out, HWND filter, uint32_t min, uint32_t max)
{
    int me = tid();
    pthread_mutex_lock(&lock); init();
    for (;;) {
        Sent *s = sent;
        while (s && (s->tid != me || s->state != 0)) s = s->next;
        if (s) {
            Window *w = find(s->hwnd);
            WNDPROC proc = w ? w->proc : NULL;
            s->state = 1;
            pthread_mutex_unlock(&lock);
            LRESULT r = proc ? proc(s->hwnd, s->msg, s->w, s->l) : 0;
            pthread_mutex_lock(&lock);
            s->result = r; s->state = 2; unlink_sent(s);
            pthread_cond_broadcast(&changed);
            continue;
        }
        for (int i = 0; i < posted_count; i++)
            if (posted[i].tid == me) {
                *out = posted[i].msg;
                memmove(&posted[i], &posted[i + 1], (size_t)(posted_count - i - 1) * sizeof posted[0]);
                posted_count--;
                pthread_mutex_unlock(&lock);
                return 1;
            }
        if (quit_posted) {
            quit_posted = 0;
            *out = (MSG){ 0, WM_QUIT, (WPARAM)quit_code, 0, (uint32_t)now_ms(), cursor };
            pthread_mutex_unlock(&lock);
            return 0;
        }
        long long now = now_ms(), next = -1;
        for (int i = 0; i < timer_count; i++) {
            Window *w = find(timers[i].hwnd);
            if (!w || w->tid != me) continue;
            if (timers[i].due <= now) {
                timers[i].due = now + timers[i].elapse;
                *out = (MSG){ timers[i].hwnd, WM_TIMER, timers[i].id, 0, (uint32_t)now, cursor };
                pthread_mutex_unlock(&lock);
                return 1;
            }
            if (next < 0 || timers[i].due < next) next = timers[i].due;
        }
        if (next < 0) pthread_cond_wait(&changed, &lock); else wait_until(next);
    }
}

LRESULT DispatchMessageW(const MSG *msg)
{
    pthread_mutex_lock(&lock);
    Window *w = find(msg->hwnd);
    WNDPROC proc = w ? w->proc : NULL;
    pthread_mutex_unlock(&lock);
    return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

/* Runs the window procedure on the window's own thread, as Windows does, and waits up to timeout ms for it to start. */
LRESULT SendMessageTimeoutW(HWND h, uint32_t msg, WPARAM wp, LPARAM lp, uint32_t flags, uint32_t timeout, LRESULT *result)
{
    pthread_mutex_lock(&lock); init();
    Window *w = find(h);
    if (!w) { pthread_mutex_unlock(&lock); return 0; }
    LRESULT r;
    if (!w->proc) r = shell_message(w, msg);
    else if (w->tid == tid()) {
        WNDPROC proc = w->proc;
        pthread_mutex_unlock(&lock);
        r = proc(h, msg, wp, lp);
        pthread_mutex_lock(&lock);
    } else {
        Sent s = { w->tid, h, msg, wp, lp, 0, 0, sent };
        sent = &s;
        pthread_cond_broadcast(&changed);
        long long deadline = now_ms() + timeout;
        while (s.state != 2) {
            if (s.state == 0 && now_ms() >= deadline) { unlink_sent(&s); pthread_mutex_unlock(&lock); return 0; }
            if (s.state == 0) wait_until(deadline); else pthread_cond_wait(&changed, &lock);
        }
        r = s.result;
    }
    pthread_mutex_unlock(&lock);
    if (result) *result = r;
    return 1;
}

uintptr_t SetTimer(HWND h, uintptr_t id, uint32_t elapse, void *fn)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < timer_count && !(timers[i].hwnd == h && timers[i].id == id)) i++;
    if (i == timer_count && timer_count < 64) timer_count++;
    if (i < 64) { timers[i].hwnd = h; timers[i].id = id; timers[i].elapse = elapse; timers[i].due = now_ms() + elapse; }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return i < 64 ? (id ? id : 1) : 0;
}

BOOL KillTimer(HWND h, uintptr_t id)
{
    pthread_mutex_lock(&lock);
    BOOL found = 0;
    for (int i = 0; i < timer_count; i++) if (timers[i].hwnd == h && timers[i].id == id) { timers[i] = timers[--timer_count]; found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* ---- hotkeys, cursor, keys ------------------------------------------------------------------ */

BOOL RegisterHotKey(HWND h, int id, uint32_t mods, uint32_t vk)
{
    pthread_mutex_lock(&lock);
    BOOL ok = hotkey_count < 64 && find(h) != NULL;
    for (int i = 0; ok && i < hotkey_count; i++)
        if ((hotkeys[i].hwnd == h && hotkeys[i].id == id) || ((hotkeys[i].mods & 0xF) == (mods & 0xF) && hotkeys[i].vk == vk)) ok = 0;
    if (ok) { hotkeys[hotkey_count].hwnd = h; hotkeys[hotkey_count].id = id; hotkeys[hotkey_count].mods = mods; hotkeys[hotkey_count++].vk = vk; }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL UnregisterHotKey(HWND h, int id)
{
    pthread_mutex_lock(&lock);
    BOOL found = 0;
    for (int i = 0; i < hotkey_count; i++) if (hotkeys[i].hwnd == h && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkey_count]; found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The stand-in's own: the person presses a key combination. 1 when a window had it registered. */
int StandInPressHotkey(uint32_t mods, uint32_t vk)
{
    pthread_mutex_lock(&lock); init();
    int found = 0;
    for (int i = 0; i < hotkey_count && !found; i++)
        if ((hotkeys[i].mods & 0xF) == (mods & 0xF) && hotkeys[i].vk == vk) {
            Window *w = find(hotkeys[i].hwnd);
            found = w && post(w, WM_HOTKEY, (WPARAM)hotkeys[i].id, (LPARAM)((vk << 16) | (mods & 0xF)));
        }
    pthread_mutex_unlock(&lock);
    return found;
}

HWND WindowFromPoint(POINT p);

/* The stand-in's own: the person's mouse is at x, y with the buttons held (1 left, 2 right, 4 middle).
 * While a window polls on a timer, a press reads as held at least once, since the host's frames come
 * faster than a hand. 1 when the Unity window is the window under the cursor and so gets the mouse. */
int StandInMouse(int x, int y, int buttons)
{
    pthread_mutex_lock(&lock); init();
    POINT p = { x, y };
    cursor = p;
    unread = timer_count ? unread | (buttons & ~held) : 0;
    held = buttons;
    pthread_mutex_unlock(&lock);
    return WindowFromPoint(p) == game;
}

BOOL GetCursorPos(POINT *p) { pthread_mutex_lock(&lock); init(); *p = cursor; pthread_mutex_unlock(&lock); return 1; }

/* Only the mouse buttons (VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4) are ever held. */
int16_t GetAsyncKeyState(int key)
{
    int bit = key == 1 || key == 2 || key == 4 ? key : 0;
    pthread_mutex_lock(&lock);
    int down = (held | unread) & bit;
    unread &= ~bit;
    pthread_mutex_unlock(&lock);
    return down ? (int16_t)0x8000 : 0;
}
int GetSystemMetrics(int index) { return 0; }   /* SM_SWAPBUTTON: the buttons are not swapped */

/* ---- finding and placing windows ------------------------------------------------------------ */

static int matches(const Window *w, const WCHAR *cls, const WCHAR *title)
{
    return (!cls || weq(w->cls, cls)) && (!title || weq(w->title, title));
}

HWND FindWindowExW(HWND parent, HWND after, const WCHAR *cls, const WCHAR *title)
{
    pthread_mutex_lock(&lock); init();
    HWND found = 0;
    int i = after ? index_of(after) + 1 : 0;
    if (after && i == 0) i = window_count;
    for (; i < window_count && !found; i++)
        if (windows[i].parent == parent && matches(&windows[i], cls, title)) found = windows[i].handle;
    pthread_mutex_unlock(&lock);
    return found;
}

HWND FindWindowW(const WCHAR *cls, const WCHAR *title) { return FindWindowExW(0, 0, cls, title); }

int GetClassNameW(HWND h, WCHAR *buffer, int size)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    int n = 0;
    if (w && size > 0) { wcopy(buffer, (size_t)size, w->cls); n = (int)wlen(buffer); }
    pthread_mutex_unlock(&lock);
    return n;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    pthread_mutex_lock(&lock); init();
    Window *w = find(h);
    if (pid) *pid = w ? w->pid : 0;
    uint32_t thread = w ? (w->tid ? (uint32_t)w->tid : w->pid + 1) : 0;
    pthread_mutex_unlock(&lock);
    return thread;
}

BOOL IsWindow(HWND h) { pthread_mutex_lock(&lock); init(); BOOL found = find(h) != NULL; pthread_mutex_unlock(&lock); return found; }

BOOL IsWindowVisible(HWND h)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    BOOL visible = w != NULL;
    for (; w; w = w->parent ? find(w->parent) : NULL) if (!(w->style & WS_VISIBLE)) visible = 0;
    pthread_mutex_unlock(&lock);
    return visible;
}

BOOL IsIconic(HWND h) { pthread_mutex_lock(&lock); Window *w = find(h); BOOL min = w && (w->style & WS_MINIMIZE); pthread_mutex_unlock(&lock); return min; }

HWND GetParent(HWND h) { pthread_mutex_lock(&lock); Window *w = find(h); HWND p = w ? w->parent : 0; pthread_mutex_unlock(&lock); return p; }

/* The window goes to the top of its new siblings; the old parent comes back (the desktop for a top-level window). */
HWND SetParent(HWND h, HWND parent)
{
    pthread_mutex_lock(&lock); init();
    Window *w = find(h);
    HWND old = 0;
    if (w && (!parent || find(parent))) {
        old = w->parent ? w->parent : DESKTOP;
        w->parent = parent;
        move(index_of(h), 0);
    }
    pthread_mutex_unlock(&lock);
    return old;
}

/* GA_ROOT: the top-level window the window belongs to. */
HWND GetAncestor(HWND h, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    while (w && w->parent && find(w->parent)) w = find(w->parent);
    HWND root = w ? w->handle : 0;
    pthread_mutex_unlock(&lock);
    return root;
}

static int contains(RECT r, POINT p) { return p.x >= r.left && p.x < r.right && p.y >= r.top && p.y < r.bottom; }

/* The topmost visible window under the point, descending into its children. */
HWND WindowFromPoint(POINT p)
{
    pthread_mutex_lock(&lock); init();
    HWND found = 0, level = 0;
    for (int i = 0; i < window_count; i++)
        if (windows[i].parent == level && (windows[i].style & WS_VISIBLE) && contains(screen_rect(&windows[i]), p)) {
            found = level = windows[i].handle;
            i = -1;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t GetWindowLongPtrW(HWND h, int index)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    intptr_t value = !w ? 0 : index == -16 ? w->style : index == -20 ? w->exstyle : 0;
    pthread_mutex_unlock(&lock);
    return value;
}

intptr_t SetWindowLongPtrW(HWND h, int index, intptr_t value)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    intptr_t *field = !w ? NULL : index == -16 ? &w->style : index == -20 ? &w->exstyle : NULL;
    intptr_t old = field ? *field : 0;
    if (field) *field = (intptr_t)(uint32_t)value;
    pthread_mutex_unlock(&lock);
    return old;
}

/* HWND_TOP (0) and HWND_BOTTOM (1) move among the siblings; any other handle places the window right below it. */
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    if (w) {
        if (!(flags & SWP_NOMOVE)) { w->rect.right += x - w->rect.left; w->rect.bottom += y - w->rect.top; w->rect.left = x; w->rect.top = y; }
        if (!(flags & SWP_NOSIZE)) { w->rect.right = w->rect.left + cx; w->rect.bottom = w->rect.top + cy; }
        if (flags & SWP_SHOWWINDOW) w->style |= WS_VISIBLE;
        if (flags & SWP_HIDEWINDOW) w->style &= ~WS_VISIBLE;
        if (!(flags & SWP_NOZORDER)) {
            int from = index_of(h), below = index_of(after);
            if (after == 1) move(from, window_count - 1);
            else if (after > 1 && below >= 0) move(from, below > from ? below : below + 1);
            else move(from, 0);
        }
    }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

BOOL GetWindowRect(HWND h, RECT *r)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    if (w) *r = screen_rect(w);
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

BOOL ScreenToClient(HWND h, POINT *p)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    if (w) { RECT r = screen_rect(w); p->x -= r.left; p->y -= r.top; }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

BOOL ShowWindow(HWND h, int command)
{
    pthread_mutex_lock(&lock);
    Window *w = find(h);
    BOOL was = w && (w->style & WS_VISIBLE);
    if (w) {
        if (command == 0) w->style &= ~WS_VISIBLE;
        else if (command == 2 || command == 6 || command == 7) w->style |= WS_VISIBLE | WS_MINIMIZE;
        else { w->style |= WS_VISIBLE; if (command == 1 || command == 9) w->style &= ~WS_MINIMIZE; }
    }
    pthread_mutex_unlock(&lock);
    return was;
}

BOOL SetForegroundWindow(HWND h)
{
    pthread_mutex_lock(&lock); init();
    Window *w = find(h);
    if (w) { while (w->parent && find(w->parent)) w = find(w->parent); foreground = w->handle; }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

HWND GetForegroundWindow(void) { pthread_mutex_lock(&lock); init(); HWND h = foreground; pthread_mutex_unlock(&lock); return h; }

/* ---- the one monitor ------------------------------------------------------------------------ */

static void monitor_rects(RECT *bounds, RECT *work)
{
    pthread_mutex_lock(&lock); init();
    *bounds = (RECT){ 0, 0, width, height };
    *work = (RECT){ 0, 0, width, height - TASKBAR };
    pthread_mutex_unlock(&lock);
}

BOOL EnumDisplayMonitors(uintptr_t hdc, const RECT *clip, MONITORENUMPROC proc, LPARAM data)
{
    RECT bounds, work;
    monitor_rects(&bounds, &work);
    proc(MONITOR, hdc, &bounds, data);
    return 1;
}

BOOL GetMonitorInfoW(uintptr_t monitor, MONITORINFOEXW *info)
{
    if (monitor != MONITOR) return 0;
    monitor_rects(&info->rcMonitor, &info->rcWork);
    info->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    if (info->cbSize >= sizeof(MONITORINFOEXW)) wfrom(info->szDevice, 32, "\\\\.\\DISPLAY1");
    return 1;
}

uintptr_t MonitorFromWindow(HWND h, uint32_t flags) { return MONITOR; }

/* ---- the tray menu -------------------------------------------------------------------------- */

uintptr_t CreatePopupMenu(void) { pthread_mutex_lock(&lock); uintptr_t menu = ++menus; pthread_mutex_unlock(&lock); return menu; }
BOOL AppendMenuW(uintptr_t menu, uint32_t flags, uintptr_t id, const WCHAR *text) { return menu != 0; }
BOOL DestroyMenu(uintptr_t menu) { return menu != 0; }
BOOL DestroyIcon(uintptr_t icon) { return icon != 0; }

/* Nobody picks anything, unless a test chose the command beforehand. */
int TrackPopupMenu(uintptr_t menu, uint32_t flags, int x, int y, int reserved, HWND owner, const RECT *rect)
{
    pthread_mutex_lock(&lock);
    int command = menu_command;
    menu_command = 0;
    pthread_mutex_unlock(&lock);
    return command;
}

/* The stand-in's own: the command the next tray menu returns, as if the person clicked it. */
void StandInChooseMenuCommand(int command) { pthread_mutex_lock(&lock); menu_command = command; pthread_mutex_unlock(&lock); }
