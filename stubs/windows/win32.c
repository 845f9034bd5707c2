/* Stand-in for the user32, kernel32, gdi32, ole32, dwmapi and shell32 calls of the launcher's WindowApi on
   Linux: one window per process, no window system. `prepare` builds it once as user32.dll.so and links it
   under the other names. A message queue with timers and paints; a person's input comes from standard
   input, one command a line, read when nothing is due:
     wait MS      deliver timers, posted messages and paints for MS milliseconds
     move X Y     WM_MOUSEMOVE at client pixels; click X Y: WM_MOUSEMOVE and WM_LBUTTONUP there
     key CODE     WM_KEYDOWN with that virtual-key code
     shot PATH    the last painted frame to a PNG
     close        WM_CLOSE; so is the end of input
   Paints go to a GDI+ bitmap of the client area's size (libgdiplus takes a bitmap's Graphics as an HDC).
   What Windows would show elsewhere (ShellExecuteW, minimising) is a line on standard output. CoCreateInstance
   makes one class, the shell link, whose Save writes a small text file naming the target and its folder. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*WNDPROC)(void *, unsigned, intptr_t, intptr_t);
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { void *hwnd; unsigned message; intptr_t wParam, lParam; unsigned time; POINT pt; } MSG;
typedef struct { void *hdc; int fErase; RECT rc; int fRestore, fIncUpdate; unsigned char rgb[32]; } PAINTSTRUCT;
typedef struct { int cbSize; unsigned style; WNDPROC proc; int cls, wnd; void *inst, *icon, *cursor, *bg, *menu, *name, *small; } WNDCLASSEXW;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);
int GdipSaveImageToFile(void *image, const unsigned short *path, const GUID *encoder, void *params);

enum { WM_DESTROY = 0x2, WM_PAINT = 0xF, WM_CLOSE = 0x10, WM_KEYDOWN = 0x100, WM_TIMER = 0x113,
       WM_MOUSEMOVE = 0x200, WM_LBUTTONUP = 0x202, SW_MINIMIZE = 6, SM_CXSCREEN = 0, SM_CYSCREEN = 1,
       LOGPIXELSX = 88, ERROR_ALREADY_EXISTS = 183, PixelFormat32bppARGB = 0x26200A, QUEUE = 1024, TIMERS = 8 };

static WNDPROC proc;
static struct { int x, y, w, h, alive, invalid, quit; } win;
static struct { intptr_t id; long long ms, due; } timers[TIMERS];
static MSG queue[QUEUE];
static int head, count, last_error;
static long long wait_until;
static void *frame, *frame_dc, *cursor;
static int frame_w, frame_h;
static char module;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* UTF-16 to UTF-8, for what is printed and for file names */
static void narrow(const unsigned short *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++)
        if (*w < 0x80) out[o++] = (char)*w;
        else if (*w < 0x800) { out[o++] = (char)(0xC0 | *w >> 6); out[o++] = (char)(0x80 | (*w & 0x3F)); }
        else { out[o++] = (char)(0xE0 | *w >> 12); out[o++] = (char)(0x80 | (*w >> 6 & 0x3F)); out[o++] = (char)(0x80 | (*w & 0x3F)); }
    out[o] = 0;
}

static int give(MSG *m, unsigned message, intptr_t w, intptr_t l)
{
    *m = (MSG){ &win, message, w, l, (unsigned)now_ms(), { 0, 0 } };
    return 1;
}

int PostMessageW(void *h, unsigned m, intptr_t w, intptr_t l)
{
    pthread_mutex_lock(&lock);
    int ok = count < QUEUE;
    if (ok)
    {
        queue[(head + count++) % QUEUE] = (MSG){ h, m, w, l, (unsigned)now_ms(), { 0, 0 } };
        pthread_cond_signal(&posted);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static int take(MSG *m)
{
    pthread_mutex_lock(&lock);
    int got = count > 0;
    if (got)
    {
        *m = queue[head];
        head = (head + 1) % QUEUE;
        count--;
    }
    pthread_mutex_unlock(&lock);
    return got;
}

/* Sleeps until the monotonic time `until` (ms) or until a message is posted. */
static void sleep_until(long long until)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    long long ns = t.tv_sec * 1000000000LL + t.tv_nsec + (until - now_ms()) * 1000000LL;
    t = (struct timespec){ ns / 1000000000LL, ns % 1000000000LL };
    pthread_mutex_lock(&lock);
    if (count == 0)
        pthread_cond_timedwait(&posted, &lock, &t);
    pthread_mutex_unlock(&lock);
}

static void shot(const char *path)
{
    static const GUID png = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
    unsigned short wide[1024];
    size_t i = 0;
    for (; path[i] && i < 1023; i++)
        wide[i] = (unsigned char)path[i];
    wide[i] = 0;
    if (frame == NULL || GdipSaveImageToFile(frame, wide, &png, NULL) != 0)
        fprintf(stderr, "shot %s: no frame saved\n", path);
}

static intptr_t at(int x, int y) { return (intptr_t)(uint16_t)x | (intptr_t)(uint16_t)y << 16; }

/* One line of input: 1 when it gives a message in *m, 0 when it only acted. */
static int command(MSG *m)
{
    char line[1100], path[1024];
    int x, y;
    if (fgets(line, sizeof line, stdin) == NULL)
        strcpy(line, "close");
    if (sscanf(line, "wait %d", &x) == 1)
        wait_until = now_ms() + x;
    else if (sscanf(line, "move %d %d", &x, &y) == 2)
        return give(m, WM_MOUSEMOVE, 0, at(x, y));
    else if (sscanf(line, "click %d %d", &x, &y) == 2)
    {
        PostMessageW(&win, WM_MOUSEMOVE, 0, at(x, y));
        PostMessageW(&win, WM_LBUTTONUP, 0, at(x, y));
    }
    else if (sscanf(line, "key %d", &x) == 1)
        return give(m, WM_KEYDOWN, x, 0);
    else if (sscanf(line, "shot %1023[^\n]", path) == 1)
        shot(path);
    else if (strncmp(line, "close", 5) == 0)
        return give(m, WM_CLOSE, 0, 0);
    else
        fprintf(stderr, "unknown command: %s", line);
    return 0;
}

/* Posted messages first, then due timers, then a paint; with nothing due, the next line of input. */
int GetMessageW(MSG *m, void *h, unsigned a, unsigned b)
{
    while (!win.quit)
    {
        long long now = now_ms(), next = wait_until;
        if (take(m))
            return 1;
        for (int i = 0; i < TIMERS; i++)
        {
            if (timers[i].ms > 0 && timers[i].due <= now)
            {
                timers[i].due = now + timers[i].ms;
                return give(m, WM_TIMER, timers[i].id, 0);
            }
            if (timers[i].ms > 0 && timers[i].due < next)
                next = timers[i].due;
        }
        if (win.invalid && win.alive)
        {
            win.invalid = 0;
            return give(m, WM_PAINT, 0, 0);
        }
        if (now < wait_until)
            sleep_until(next);
        else if (command(m))
            return 1;
    }
    return 0;
}

intptr_t DispatchMessageW(const MSG *m)
{
    return win.alive && m->hwnd == &win ? proc(m->hwnd, m->message, m->wParam, m->lParam) : 0;
}

int TranslateMessage(const MSG *m) { return 0; }
void PostQuitMessage(int code) { win.quit = 1; }

intptr_t SetTimer(void *h, intptr_t id, unsigned ms, void *callback)
{
    int slot = -1;
    for (int i = 0; i < TIMERS; i++)
        if (timers[i].ms > 0 && timers[i].id == id)
            slot = i;
        else if (timers[i].ms == 0 && slot < 0)
            slot = i;
    if (slot < 0)
        return 0;
    timers[slot].id = id;
    timers[slot].ms = ms > 0 ? ms : 1;
    timers[slot].due = now_ms() + timers[slot].ms;
    return id;
}

unsigned short RegisterClassExW(const WNDCLASSEXW *c)
{
    proc = c->proc;
    return 1;
}

void *CreateWindowExW(unsigned ex, const unsigned short *cls, const unsigned short *title, unsigned style,
                      int x, int y, int w, int h, void *parent, void *menu, void *inst, void *param)
{
    if (proc == NULL || win.alive)
        return NULL;
    win.x = x; win.y = y; win.w = w; win.h = h;
    win.alive = win.invalid = 1;
    setvbuf(stdin, NULL, _IONBF, 0);   /* leave the lines it has not read to a launcher restarted after it */
    return &win;
}

int DestroyWindow(void *h)
{
    if (!win.alive || h != &win)
        return 0;
    proc(h, WM_DESTROY, 0, 0);
    win.alive = 0;
    memset(timers, 0, sizeof timers);
    return 1;
}

intptr_t DefWindowProcW(void *h, unsigned m, intptr_t w, intptr_t l)
{
    if (m == WM_CLOSE)
        DestroyWindow(h);
    return 0;
}

int ShowWindow(void *h, int cmd)
{
    if (cmd == SW_MINIMIZE)
    {
        printf("ShowWindow minimize\n");
        fflush(stdout);
    }
    return 1;
}

int UpdateWindow(void *h)
{
    win.invalid = 0;
    proc(h, WM_PAINT, 0, 0);
    return 1;
}

int InvalidateRect(void *h, const RECT *r, int erase)
{
    win.invalid = 1;
    return 1;
}

/* The HDC is the Graphics of a GDI+ bitmap of the client area's size, kept for `shot` after EndPaint. */
void *BeginPaint(void *h, PAINTSTRUCT *ps)
{
    if (frame == NULL || frame_w != win.w || frame_h != win.h)
    {
        if (frame != NULL)
        {
            GdipDeleteGraphics(frame_dc);
            GdipDisposeImage(frame);
        }
        GdipCreateBitmapFromScan0(win.w, win.h, 0, PixelFormat32bppARGB, NULL, &frame);
        GdipGetImageGraphicsContext(frame, &frame_dc);
        frame_w = win.w;
        frame_h = win.h;
    }
    memset(ps, 0, sizeof *ps);
    ps->hdc = frame_dc;
    ps->rc = (RECT){ 0, 0, win.w, win.h };
    return frame_dc;
}

int EndPaint(void *h, const PAINTSTRUCT *ps) { return ps->hdc == frame_dc; }

int GetClientRect(void *h, RECT *r)
{
    *r = (RECT){ 0, 0, win.w, win.h };
    return 1;
}

int SetWindowPos(void *h, void *after, int x, int y, int w, int hh, unsigned flags)
{
    win.x = x; win.y = y; win.w = w; win.h = hh;
    win.invalid = 1;
    return 1;
}

int ScreenToClient(void *h, POINT *p)
{
    p->x -= win.x;
    p->y -= win.y;
    return 1;
}

int GetSystemMetrics(int i) { return i == SM_CXSCREEN ? 1920 : i == SM_CYSCREEN ? 1080 : 0; }
unsigned GetDpiForWindow(void *h) { return 96; }
void *GetDC(void *h) { return &win; }
int ReleaseDC(void *h, void *dc) { return 1; }
int GetDeviceCaps(void *dc, int i) { return i == LOGPIXELSX ? 96 : 0; }
void *LoadCursorW(void *inst, intptr_t id) { return (void *)id; }
void *LoadImageW(void *inst, intptr_t id, unsigned type, int cx, int cy, unsigned flags) { return (void *)id; }

void *SetCursor(void *c)
{
    void *old = cursor;
    cursor = c;
    return old;
}

int TrackMouseEvent(void *t) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
/* Another process's window cannot be seen from here. */
void *FindWindowW(const unsigned short *cls, const unsigned short *title) { return NULL; }
intptr_t SetProcessDpiAwarenessContext(intptr_t ctx) { return 1; }
int SetProcessDPIAware(void) { return 1; }
void *GetModuleHandleW(const unsigned short *name) { return &module; }
int DwmSetWindowAttribute(void *h, int a, const int *v, int n) { return 0; }
int CoInitializeEx(void *reserved, unsigned coinit) { return 0; }

/* The shell link: one plain object, seen as IShellLinkW (21 slots) and as IPersistFile (9 slots), that keeps
   the target and the working folder; Save writes them to a small text file, not the .lnk format. Only the
   slots that the launcher calls do anything, the others answer E_NOTIMPL. */
enum { S_OK = 0, E_NOTIMPL = (int)0x80004001, E_NOINTERFACE = (int)0x80004002, E_FAIL = (int)0x80004005,
       REGDB_E_CLASSNOTREG = (int)0x80040154 };
static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct { void **link, **file; int refs; char target[4096], dir[4096]; } ShellLink;

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }
static ShellLink *of_file(void *view) { return (ShellLink *)((void **)view - 1); }

static int link_query(ShellLink *o, const GUID *iid, void **out)
{
    *out = same(iid, &IID_IUnknown) || same(iid, &IID_IShellLinkW) ? (void *)&o->link
         : same(iid, &IID_IPersistFile) ? (void *)&o->file : NULL;
    if (*out == NULL)
        return E_NOINTERFACE;
    o->refs++;
    return S_OK;
}

static unsigned link_add_ref(ShellLink *o) { return ++o->refs; }

static unsigned link_release(ShellLink *o)
{
    int left = --o->refs;
    if (left == 0)
        free(o);
    return left;
}

static int link_set_working_directory(ShellLink *o, const unsigned short *dir)
{
    narrow(dir, o->dir, sizeof o->dir);
    return S_OK;
}

static int link_set_path(ShellLink *o, const unsigned short *target)
{
    narrow(target, o->target, sizeof o->target);
    return S_OK;
}

static int file_query(void *f, const GUID *iid, void **out) { return link_query(of_file(f), iid, out); }
static unsigned file_add_ref(void *f) { return link_add_ref(of_file(f)); }
static unsigned file_release(void *f) { return link_release(of_file(f)); }

static int file_save(void *f, const unsigned short *name, int remember)
{
    char path[4096];
    narrow(name, path, sizeof path);
    FILE *out = fopen(path, "w");
    if (out == NULL)
        return E_FAIL;
    fprintf(out, "target=%s\ndir=%s\n", of_file(f)->target, of_file(f)->dir);
    return fclose(out) == 0 ? S_OK : E_FAIL;
}

static int not_implemented(void) { return E_NOTIMPL; }

int CoCreateInstance(const GUID *cls, void *outer, unsigned ctx, const GUID *iid, void **out)
{
    static void *link_slots[21], *file_slots[9];
    *out = NULL;
    if (!same(cls, &CLSID_ShellLink))
        return REGDB_E_CLASSNOTREG;
    if (!same(iid, &IID_IShellLinkW))
        return E_NOINTERFACE;
    for (int i = 0; i < 21; i++)
        link_slots[i] = (void *)not_implemented;
    for (int i = 0; i < 9; i++)
        file_slots[i] = (void *)not_implemented;
    link_slots[0] = (void *)link_query;
    link_slots[1] = (void *)link_add_ref;
    link_slots[2] = (void *)link_release;
    link_slots[9] = (void *)link_set_working_directory;
    link_slots[20] = (void *)link_set_path;
    file_slots[0] = (void *)file_query;
    file_slots[1] = (void *)file_add_ref;
    file_slots[2] = (void *)file_release;
    file_slots[6] = (void *)file_save;
    ShellLink *o = calloc(1, sizeof *o);
    if (o == NULL)
        return E_FAIL;
    o->link = link_slots;
    o->file = file_slots;
    o->refs = 1;
    *out = &o->link;
    return S_OK;
}

void *ShellExecuteW(void *h, const unsigned short *op, const unsigned short *file, const unsigned short *params,
                    const unsigned short *dir, int show)
{
    char o[64], f[4096];
    narrow(op, o, sizeof o);
    narrow(file, f, sizeof f);
    printf("ShellExecuteW %s %s\n", o, f);
    fflush(stdout);
    return (void *)33;   /* above 32: done */
}

/* A named mutex is a lock on a file of that name for this user, held until the process ends. */
void *CreateMutexW(void *sa, int owner, const unsigned short *name)
{
    char n[256], path[512];
    narrow(name, n, sizeof n);
    for (char *c = n; *c; c++)
        if (*c == '/')
            *c = '_';
    snprintf(path, sizeof path, "/tmp/%s.%u.lock", n, (unsigned)getuid());
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0600);
    if (fd < 0)
    {
        last_error = errno;
        return NULL;
    }
    last_error = flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : ERROR_ALREADY_EXISTS;
    return (void *)(intptr_t)(fd + 1);
}

int GetLastError(void) { return last_error; }
