/*
 * Stand-in for the Windows desktop (libuser32.so, also as libkernel32/libadvapi32). Files in
 * $RALRERO_DESK: window "HWND PID EXE ELEVATED" (focused), keys (virtual keys held), admin (the agent
 * is elevated), typed (what the window got; Ctrl+V pastes the X clipboard, which Mono may take a
 * moment to own), next (takes the focus after an input). Hotkeys: an X grab a connection, posted
 * as Mono posts.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { unsigned short vk, scan; unsigned flags, time; void *extra; } KEYBDINPUT;
typedef struct { int type; KEYBDINPUT ki; long pad; } INPUT;
typedef struct { long hwnd, pid; char exe[256]; int elevated; } Win;

static const char *path(const char *name) {
  static __thread char p[2][4096];
  static __thread int i;
  snprintf(p[i ^= 1], 4096, "%s/%s", getenv("RALRERO_DESK"), name);
  return p[i];
}

static int focused(Win *w) {
  FILE *f = fopen(path("window"), "r");
  int n = f ? fscanf(f, "%ld %ld %255s %d", &w->hwnd, &w->pid, w->exe, &w->elevated) : 0;
  if (f) fclose(f);
  return n == 4;
}

long GetForegroundWindow(void) { Win w; return focused(&w) ? w.hwnd : 0; }
unsigned GetWindowThreadProcessId(long hwnd, unsigned *pid) { Win w; return *pid = focused(&w) ? w.pid : 0; }
long GetCurrentProcess(void) { return -1; }
long OpenProcess(unsigned access, int inherit, unsigned pid) { return pid; }
int CloseHandle(long h) { return 1; }
int OpenProcessToken(long process, unsigned access, long *token) { *token = process; return 1; }

short GetAsyncKeyState(int vk) {
  FILE *f = fopen(path("keys"), "r");
  int k, held = 0;
  while (f && fscanf(f, "%d", &k) == 1) held |= k == vk;
  if (f) fclose(f);
  return held ? (short)0x8000 : 0;
}

int GetTokenInformation(long token, int cls, int *info, int size, int *ret) {
  Win w;
  *info = token == -1 ? access(path("admin"), F_OK) == 0 : focused(&w) && w.pid == token && w.elevated;
  return *ret = 4;
}

int QueryFullProcessImageNameW(long pid, int flags, unsigned short *name, int *size) {
  Win w;
  int i = 0;
  if (!focused(&w) || w.pid != pid) return 0;
  for (; w.exe[i] && i < *size - 1; i++) name[i] = w.exe[i];
  name[*size = i] = 0;
  return 1;
}

unsigned SendInput(unsigned n, INPUT *in, int size) {
  static int shift, ctrl;
  static unsigned high;
  FILE *f = fopen(path("typed"), "a");
  for (unsigned i = 0; i < n; i++) {
    KEYBDINPUT *k = &((INPUT *)((char *)in + i * size))->ki;
    int down = !(k->flags & 2);
    unsigned c = k->scan;
    if (k->flags & 4 && down && c >= 0xD800 && c < 0xDC00) high = c;
    else if (k->flags & 4 && down) {
      if (c >= 0xDC00 && c < 0xE000) c = 0x10000 + (high - 0xD800) * 0x400 + c - 0xDC00;
      int n = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3; /* UTF-8 */
      fputc(n ? (0xFF00 >> (n + 1) & 0xFF) | c >> 6 * n : c, f);
      while (n--) fputc(0x80 | (c >> 6 * n & 63), f);
    } else if (k->vk == 0x10) shift = down;
    else if (k->vk == 0x11) ctrl = down;
    else if (k->vk == 0x0D && down) fputs(shift ? "[Shift+Enter]" : "[Enter]", f);
    else if (k->vk == 0x56 && down && ctrl) {
      FILE *p = popen("for i in 1 2 3 4 5 6 7 8 9; do timeout 1 xclip -o -selection clipboard 2>&- && break; sleep .2; done", "r");
      for (int ch; (ch = fgetc(p)) != EOF;) fputc(ch, f);
      pclose(p);
    }
  }
  fclose(f);
  rename(path("next"), path("window"));
  return n;
}

typedef struct { Display *d; long hwnd, id, code, mask, lparam; } Key;
static Key keys[16];
static int nkeys, xerror;
static Display *grabbing;
static XErrorHandler mono_handler;

static int on_error(Display *d, XErrorEvent *e) { return d == grabbing ? xerror = e->error_code : mono_handler(d, e); }

static void *hotkey_loop(void *arg) {
  Key *k = arg;
  for (XEvent e;;) {
    XNextEvent(k->d, &e);
    if (e.type != KeyPress || !k->hwnd || k->mask != (e.xkey.state & 77)) continue; /* Shift Ctrl Alt Win */
    XClientMessageEvent m = { ClientMessage, 0, 0, 0, k->hwnd, XInternAtom(k->d, "_SWF_PostMessageAtom", 0), 32 };
    m.data.l[0] = k->hwnd; m.data.l[1] = 0x312; m.data.l[2] = k->id; m.data.l[3] = k->lparam;
    XSendEvent(k->d, k->hwnd, 0, 0, (XEvent *)&m);
    XFlush(k->d);
  }
}

int RegisterHotKey(long hwnd, int id, unsigned mods, unsigned vk) {
  pthread_t t;
  Display *d = XOpenDisplay(NULL);
  KeySym sym = vk - 'A' < 26 ? vk + 32 : vk - '0' < 10 ? vk : vk - 0x70 < 24 ? XK_F1 + vk - 0x70 : NoSymbol;
  int code = d && sym != NoSymbol ? XKeysymToKeycode(d, sym) : 0;
  unsigned mask = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
  if (!code || nkeys == 16) return errno = 87, 0; /* ERROR_INVALID_PARAMETER */
  mono_handler = XSetErrorHandler(on_error);
  grabbing = d; xerror = 0;
  XGrabKey(d, code, mask, DefaultRootWindow(d), 0, GrabModeAsync, GrabModeAsync);
  XSync(d, 0);
  XSetErrorHandler(mono_handler);
  if (xerror) return XCloseDisplay(d), errno = 1409, 0; /* ERROR_HOTKEY_ALREADY_REGISTERED */
  keys[nkeys] = (Key){ d, hwnd, id, code, mask, (mods & 15) | vk << 16 };
  return !pthread_create(&t, NULL, hotkey_loop, &keys[nkeys++]);
}

int UnregisterHotKey(long hwnd, int id) {
  for (int i = 0; i < nkeys; i++) if (keys[i].hwnd == hwnd && keys[i].id == id) {
    XUngrabKey(keys[i].d, keys[i].code, keys[i].mask, DefaultRootWindow(keys[i].d));
    XFlush(keys[i].d);
    return !(keys[i].hwnd = 0);
  }
  return 0;
}
