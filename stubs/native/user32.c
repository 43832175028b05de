/* Vervanger van user32.dll voor Mono op Linux (alleen via de dllmap in App.config).
 * Toetsstand en vensterfocus komen uit X11, zodat xdotool onder Xvfb de houdtoets kan
 * vasthouden; keybd_event gaat via XTest naar het venster met de focus. RegisterHotKey
 * pakt de combinatie (XGrabKey) en stuurt bij elke druk WM_HOTKEY als ClientMessage
 * _SWF_PostMessageAtom, die Mono's X11-driver als vensterbericht aflevert. Bouwen: gcc -shared -fPIC ... -lX11
 * (XTest uit libXtst.so.6, dat xdotool meebrengt, wordt pas bij keybd_event geladen). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/time.h>
#include <unistd.h>

static Display *scherm;
static pthread_mutex_t slot = PTHREAD_MUTEX_INITIALIZER;
static char kaart[32];
static long kaartTijd = -1000;

/* Een fout van X (een venster dat er niet meer is) negeren; de afhandeling van Mono zelf
 * staat alleen tijdens onze eigen aanroepen opzij. */
static int stil(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static int (*vorige)(Display *, XErrorEvent *);

static Display *Begin(void)
{
    pthread_mutex_lock(&slot);
    if (!scherm) scherm = XOpenDisplay(NULL);
    if (!scherm) { pthread_mutex_unlock(&slot); return NULL; }
    vorige = XSetErrorHandler(stil);
    return scherm;
}

static void Einde(void)
{
    XSync(scherm, False);
    XSetErrorHandler(vorige);
    pthread_mutex_unlock(&slot);
}

/* De Windows-toetscodes die het programma gebruikt, en de letters, cijfers en F-toetsen. */
static void Keysyms(int vk, KeySym *a, KeySym *b)
{
    *a = *b = NoSymbol;
    if (vk >= 'A' && vk <= 'Z') { *a = XK_a + (vk - 'A'); return; }
    if (vk >= '0' && vk <= '9') { *a = XK_0 + (vk - '0'); return; }
    if (vk >= 112 && vk <= 123) { *a = XK_F1 + (vk - 112); return; }
    if (vk >= 33 && vk <= 40)
    {
        static const KeySym pijl[] = { XK_Prior, XK_Next, XK_End, XK_Home, XK_Left, XK_Up, XK_Right, XK_Down };
        *a = pijl[vk - 33];
        return;
    }
    switch (vk)
    {
        case 8: *a = XK_BackSpace; break;
        case 9: *a = XK_Tab; break;
        case 13: *a = XK_Return; break;
        case 16: *a = XK_Shift_L; *b = XK_Shift_R; break;
        case 17: *a = XK_Control_L; *b = XK_Control_R; break;
        case 18: *a = XK_Alt_L; *b = XK_Alt_R; break;
        case 19: *a = XK_Pause; break;
        case 27: *a = XK_Escape; break;
        case 32: *a = XK_space; break;
        case 45: *a = XK_Insert; break;
        case 46: *a = XK_Delete; break;
        case 145: *a = XK_Scroll_Lock; break;
        case 160: *a = XK_Shift_L; break;
        case 161: *a = XK_Shift_R; break;
        case 162: *a = XK_Control_L; break;
        case 163: *a = XK_Control_R; break;
        case 164: *a = XK_Alt_L; break;
        case 165: *a = XK_Alt_R; *b = XK_ISO_Level3_Shift; break;
    }
}

static int Neer(KeySym s)
{
    if (s == NoSymbol) return 0;
    KeyCode k = XKeysymToKeycode(scherm, s);
    return k != 0 && (kaart[k / 8] & (1 << (k % 8)));
}

short GetAsyncKeyState(int vk)
{
    KeySym a, b;
    Keysyms(vk, &a, &b);
    if (a == NoSymbol || !Begin()) return 0;
    /* Het programma vraagt elke 30 ms veel toetsen na elkaar: één keer de hele stand lezen. */
    struct timeval nu;
    gettimeofday(&nu, NULL);
    long ms = nu.tv_sec * 1000L + nu.tv_usec / 1000;
    if (ms - kaartTijd > 5) { XQueryKeymap(scherm, kaart); kaartTijd = ms; }
    int neer = Neer(a) || Neer(b);
    Einde();
    return neer ? (short)0x8000 : 0;
}

static Window Actief(void)
{
    Atom soort;
    int formaat;
    unsigned long aantal, over;
    unsigned char *data = NULL;
    Window w = 0;
    if (XGetWindowProperty(scherm, DefaultRootWindow(scherm), XInternAtom(scherm, "_NET_ACTIVE_WINDOW", False),
            0, 1, False, XA_WINDOW, &soort, &formaat, &aantal, &over, &data) == Success && data && aantal == 1)
        w = *(Window *)data;
    if (data) XFree(data);
    if (w == 0)
    {
        int terug;
        XGetInputFocus(scherm, &w, &terug);
        if (w == PointerRoot) w = 0;
    }
    return w;
}

void *GetForegroundWindow(void)
{
    if (!Begin()) return NULL;
    Window w = Actief();
    Einde();
    return (void *)(uintptr_t)w;
}

int IsWindow(void *h)
{
    XWindowAttributes a;
    if (!h || !Begin()) return 0;
    int ja = XGetWindowAttributes(scherm, (Window)(uintptr_t)h, &a) != 0;
    Einde();
    return ja;
}

int SetForegroundWindow(void *h)
{
    Window w = (Window)(uintptr_t)h;
    if (!w || !Begin()) return 0;
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(scherm, "_NET_ACTIVE_WINDOW", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = 2;
    XSendEvent(scherm, DefaultRootWindow(scherm), False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
    XRaiseWindow(scherm, w);
    XSetInputFocus(scherm, w, RevertToParent, CurrentTime);
    Einde();
    return 1;
}

/* De titel (_NET_WM_NAME in UTF-8, anders WM_NAME) als UTF-16 voor CharSet.Unicode. */
int GetWindowTextW(void *h, uint16_t *tekst, int max)
{
    if (max <= 0) return 0;
    tekst[0] = 0;
    if (!h || !Begin()) return 0;
    Window w = (Window)(uintptr_t)h;
    Atom soort;
    int formaat;
    unsigned long aantal, over;
    unsigned char *data = NULL;
    if (XGetWindowProperty(scherm, w, XInternAtom(scherm, "_NET_WM_NAME", False), 0, 1024, False,
            XInternAtom(scherm, "UTF8_STRING", False), &soort, &formaat, &aantal, &over, &data) != Success || !data || aantal == 0)
    {
        if (data) XFree(data);
        data = NULL;
        aantal = 0;
        XGetWindowProperty(scherm, w, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &soort, &formaat, &aantal, &over, &data);
    }
    int n = 0;
    for (unsigned long i = 0; data && i < aantal && n < max - 1; )
    {
        unsigned int c = data[i++];
        if (c >= 0xC0 && c < 0xE0 && i < aantal) c = ((c & 0x1F) << 6) | (data[i++] & 0x3F);
        else if (c >= 0xE0 && c < 0xF0 && i + 1 < aantal) { c = ((c & 0x0F) << 12) | ((data[i] & 0x3F) << 6) | (data[i + 1] & 0x3F); i += 2; }
        else if (c >= 0xF0) { c = '?'; while (i < aantal && (data[i] & 0xC0) == 0x80) i++; }
        tekst[n++] = (uint16_t)c;
    }
    tekst[n] = 0;
    if (data) XFree(data);
    Einde();
    return n;
}

unsigned int GetWindowThreadProcessId(void *h, unsigned int *pid)
{
    unsigned int p = 0;
    if (h && Begin())
    {
        Atom soort;
        int formaat;
        unsigned long aantal, over;
        unsigned char *data = NULL;
        if (XGetWindowProperty(scherm, (Window)(uintptr_t)h, XInternAtom(scherm, "_NET_WM_PID", False), 0, 1, False,
                XA_CARDINAL, &soort, &formaat, &aantal, &over, &data) == Success && data && aantal == 1)
            p = (unsigned int)*(unsigned long *)data;
        if (data) XFree(data);
        Einde();
    }
    if (pid) *pid = p;
    return p;
}

/* X11 kent geen vensterstijlen zoals ES_MULTILINE. */
int GetWindowLong(void *h, int index) { (void)h; (void)index; return 0; }

/* De geregistreerde sneltoetsen; mods zijn de MOD_-waarden: Alt 1, Ctrl 2, Shift 4. */
#define MAX_SNEL 16
static struct { Window w; int id; unsigned int mods, vk; int neer; } snel[MAX_SNEL];
static int aantalSnel, gewijzigd;

static unsigned int XMods(unsigned int mods)
{
    return ((mods & 1) ? Mod1Mask : 0) | ((mods & 2) ? ControlMask : 0) | ((mods & 4) ? ShiftMask : 0);
}

static KeyCode Toets(unsigned int vk)
{
    KeySym a, b;
    Keysyms((int)vk, &a, &b);
    return a == NoSymbol ? 0 : XKeysymToKeycode(scherm, a);
}

/* Binnen Begin/Einde: de combinaties opnieuw pakken op het hoofdvenster, ook met Caps Lock
 * (LockMask) en Num Lock (Mod2Mask) aan. */
static void Pak(void)
{
    Window root = DefaultRootWindow(scherm);
    XUngrabKey(scherm, AnyKey, AnyModifier, root);
    for (int i = 0; i < aantalSnel; i++)
    {
        KeyCode k = Toets(snel[i].vk);
        for (unsigned int soort = 0; k && soort < 4; soort++)
            XGrabKey(scherm, k, XMods(snel[i].mods) | ((soort & 1) ? LockMask : 0) | ((soort & 2) ? Mod2Mask : 0),
                root, False, GrabModeAsync, GrabModeAsync);
    }
}

/* Een draad leest de toetsen van de gepakte combinaties en stuurt bij elke druk (niet bij
 * herhalen: MOD_NOREPEAT) WM_HOTKEY naar het venster: een ClientMessage _SWF_PostMessageAtom
 * met venster, bericht, wParam (id) en lParam (modifiers, toets), die Mono als vensterbericht aflevert. */
static void *Bewaak(void *arg)
{
    (void)arg;
    for (;;)
    {
        usleep(10000);
        if (!Begin()) continue;
        if (gewijzigd)
        {
            XkbSetDetectableAutoRepeat(scherm, True, NULL);
            Pak();
            gewijzigd = 0;
        }
        while (XPending(scherm))
        {
            XEvent e;
            XNextEvent(scherm, &e);
            if (e.type != KeyPress && e.type != KeyRelease) continue;
            for (int i = 0; i < aantalSnel; i++)
            {
                if (e.xkey.keycode != Toets(snel[i].vk)) continue;
                if (e.type == KeyRelease) { snel[i].neer = 0; continue; }
                if (snel[i].neer || (e.xkey.state & (Mod1Mask | ControlMask | ShiftMask)) != XMods(snel[i].mods)) continue;
                snel[i].neer = 1;
                XEvent b;
                memset(&b, 0, sizeof b);
                b.xclient.type = ClientMessage;
                b.xclient.window = snel[i].w;
                b.xclient.message_type = XInternAtom(scherm, "_SWF_PostMessageAtom", False);
                b.xclient.format = 32;
                b.xclient.data.l[0] = (long)snel[i].w;
                b.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                b.xclient.data.l[2] = snel[i].id;
                b.xclient.data.l[3] = (long)((snel[i].vk << 16) | snel[i].mods);
                XSendEvent(scherm, snel[i].w, False, 0, &b);
            }
        }
        Einde();
    }
    return NULL;
}

int UnregisterHotKey(void *h, int id)
{
    int weg = 0;
    pthread_mutex_lock(&slot);
    for (int i = 0; i < aantalSnel; i++)
        if (snel[i].w == (Window)(uintptr_t)h && snel[i].id == id) { snel[i--] = snel[--aantalSnel]; weg = gewijzigd = 1; }
    pthread_mutex_unlock(&slot);
    return weg;
}

int RegisterHotKey(void *h, int id, unsigned int mods, unsigned int vk)
{
    static int bewaakt;
    pthread_t draad;
    int gelukt = 0;
    pthread_mutex_lock(&slot);
    if (aantalSnel < MAX_SNEL)
    {
        snel[aantalSnel].w = (Window)(uintptr_t)h;
        snel[aantalSnel].id = id;
        snel[aantalSnel].mods = mods & 7;
        snel[aantalSnel].vk = vk;
        snel[aantalSnel++].neer = 0;
        gewijzigd = 1;
        if (!bewaakt) bewaakt = pthread_create(&draad, NULL, Bewaak, NULL) == 0;
        gelukt = bewaakt;
    }
    pthread_mutex_unlock(&slot);
    return gelukt;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned int vlaggen, uintptr_t extra)
{
    static int (*nep)(Display *, unsigned int, Bool, unsigned long);
    KeySym a, b;
    (void)scan; (void)extra;
    if (!nep)
    {
        void *xtst = dlopen("libXtst.so.6", RTLD_NOW);
        if (xtst) nep = (int (*)(Display *, unsigned int, Bool, unsigned long))dlsym(xtst, "XTestFakeKeyEvent");
        if (!nep) return;
    }
    Keysyms(vk, &a, &b);
    if (a == NoSymbol || !Begin()) return;
    KeyCode k = XKeysymToKeycode(scherm, a);
    if (k) nep(scherm, k, (vlaggen & 2) ? False : True, CurrentTime);
    Einde();
}
