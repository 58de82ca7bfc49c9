/* Stand-in for Windows' USB stack: the setupapi, cfgmgr32, kernel32 and user32 calls that
 * UsbNative imports, answered from a plain-text machine file (its path in USBSTUB_MACHINE).
 * It fills the Windows structures with the file's values and decides nothing itself. When the
 * file changes it is read again, and each window registered for notifications is sent
 * WM_DEVICECHANGE through Mono's X11 posted-message atom. The file's format is in README.md. */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <xcb/xcb.h>

/* Mono calls these with the platform's own C convention (its Winapi is cdecl off Windows). */
#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

enum { CR_SUCCESS = 0, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25 };
enum { DIGCF_DEVICEINTERFACE = 0x10 };
#define HANDLE_BASE 0x70000000L

/* ---- The machine file: sections of key = value lines ---- */
typedef struct { char *key, *val; } Pair;
typedef struct { int kind; char *name; int number, parent; Pair *kv; int nkv; } Sec;   /* kind 'd' device, 'p' port */
static Sec *secs; static int nsecs;
static char *text;
static struct timespec seen_mtime; static off_t seen_size = -1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *path(void) { const char *p = getenv("USBSTUB_MACHINE"); return p ? p : "machine.ini"; }

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static int find_device(const char *name) {
    for (int i = 0; i < nsecs; i++) if (secs[i].kind == 'd' && !strcmp(secs[i].name, name)) return i;
    return -1;
}

static void parse(void) {
    for (int i = 0; i < nsecs; i++) free(secs[i].kv);
    free(secs); free(text); secs = NULL; nsecs = 0; text = NULL;
    FILE *f = fopen(path(), "rb");
    if (!f) return;
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    text = calloc(1, n + 1);
    n = (long)fread(text, 1, n, f); fclose(f);
    for (char *line = strtok(text, "\n"); line; line = strtok(NULL, "\n")) {
        char *s = trim(line);
        if (!*s || *s == '#' || *s == ';') continue;
        if (*s == '[') {
            char *kind = trim(s + 1), *end = strchr(kind, ']');
            if (!end) continue;
            *end = 0;
            char *name = kind + strcspn(kind, " \t");
            if (*name) *name++ = 0;
            name = trim(name);
            secs = realloc(secs, (nsecs + 1) * sizeof(Sec));
            Sec *c = &secs[nsecs++];
            memset(c, 0, sizeof *c);
            c->kind = !strcmp(kind, "port") ? 'p' : 'd';
            if (c->kind == 'p') { char *num = strrchr(name, ' '); if (num) { *num = 0; c->number = atoi(num + 1); } name = trim(name); }
            c->name = name;
        } else if (nsecs > 0) {
            char *eq = strchr(s, '=');
            if (!eq) continue;
            *eq = 0;
            Sec *c = &secs[nsecs - 1];
            c->kv = realloc(c->kv, (c->nkv + 1) * sizeof(Pair));
            c->kv[c->nkv].key = trim(s); c->kv[c->nkv].val = trim(eq + 1); c->nkv++;
        }
    }
    /* a port's name is its hub's; every section's parent is the device it names */
    for (int i = 0; i < nsecs; i++) {
        secs[i].parent = -1;
        const char *pn = secs[i].kind == 'p' ? secs[i].name : NULL;
        for (int k = 0; !pn && k < secs[i].nkv; k++) if (!strcmp(secs[i].kv[k].key, "parent")) pn = secs[i].kv[k].val;
        if (pn) secs[i].parent = find_device(pn);
    }
}

/* Reads the file again when it has changed since the last read. */
static void load(void) {
    struct stat st;
    if (stat(path(), &st) != 0) { st.st_size = -2; st.st_mtim.tv_sec = 0; st.st_mtim.tv_nsec = 0; }
    if (st.st_size == seen_size && st.st_mtim.tv_sec == seen_mtime.tv_sec && st.st_mtim.tv_nsec == seen_mtime.tv_nsec) return;
    seen_size = st.st_size; seen_mtime = st.st_mtim;
    parse();
}

static const char *get(int sec, const char *key, int nth) {
    if (sec < 0 || sec >= nsecs) return NULL;
    for (int k = 0; k < secs[sec].nkv; k++)
        if (!strcmp(secs[sec].kv[k].key, key) && nth-- == 0) return secs[sec].kv[k].val;
    return NULL;
}
static long num(int sec, const char *key, long def) { const char *v = get(sec, key, 0); return v ? strtol(v, NULL, 0) : def; }

/* A list of words as the bits of a Windows bit field. */
static uint32_t bits(int sec, const char *key, const char *const *names) {
    const char *v = get(sec, key, 0); uint32_t r = 0;
    if (!v) return 0;
    for (int i = 0; names[i]; i++) {
        size_t n = strlen(names[i]);
        for (const char *p = strstr(v, names[i]); p; p = strstr(p + 1, names[i]))
            if ((p == v || isspace((unsigned char)p[-1])) && (!p[n] || isspace((unsigned char)p[n]))) { r |= 1u << i; break; }
    }
    return r;
}

static int devinst_index(uint32_t inst) {
    int i = (int)inst - 1;
    return i >= 0 && i < nsecs && secs[i].kind == 'd' ? i : -1;
}

/* ---- Text: the file is UTF-8, Windows speaks UTF-16 ---- */
static int utf16(const char *s, WCHAR *out) {   /* out may be NULL; returns units written, without NUL */
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; if (out) { out[n] = 0xD800 | (c >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); } n += 2; }
        else { if (out) out[n] = (WCHAR)c; n++; }
    }
    return n;
}

static int same_path(const WCHAR *w, const char *s) {
    for (; *w && *s; w++, s++) if (*w > 127 || tolower(*w) != tolower((unsigned char)*s)) return 0;
    return !*w && !*s;
}

static int guid_eq(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }

static int parse_guid(const char *s, GUID *g) {
    unsigned a, b, c, d[8];
    if (*s == '{') s++;
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &a, &b, &c, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7]) != 11) return 0;
    g->d1 = a; g->d2 = (uint16_t)b; g->d3 = (uint16_t)c;
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)d[i];
    return 1;
}

/* "interface = CLASS PATH": CLASS is hub, hostcontroller, device or a GUID. */
static int interface_of(int sec, int nth, GUID *g, const char **where) {
    const char *v = get(sec, "interface", nth);
    if (!v) return -1;
    const char *sp = v + strcspn(v, " \t");
    char cls[64]; size_t n = (size_t)(sp - v) < sizeof cls - 1 ? (size_t)(sp - v) : sizeof cls - 1;
    memcpy(cls, v, n); cls[n] = 0;
    const char *known = !strcmp(cls, "hub") ? "f18a0e88-c30c-11d0-8815-00a0c906bed8"
        : !strcmp(cls, "hostcontroller") ? "3abf6f2d-71c4-462a-8a92-1e6861e6af27"
        : !strcmp(cls, "device") ? "a5dcbf10-6530-11d2-901f-00c04fb951ed" : cls;
    if (!parse_guid(known, g)) memset(g, 0, sizeof *g);
    while (isspace((unsigned char)*sp)) sp++;
    *where = sp;
    return 1;
}

/* ---- setupapi ---- */
typedef struct { int count; int dev[512]; int nth[512]; } Set;

EXPORT void *SetupDiGetClassDevsW(const GUID *guid, const WCHAR *enumerator, void *hwnd, uint32_t flags) {
    (void)enumerator; (void)hwnd;
    pthread_mutex_lock(&lock);
    load();
    Set *set = calloc(1, sizeof(Set));
    for (int i = 0; i < nsecs && set->count < 512; i++) {
        if (secs[i].kind != 'd') continue;
        if (!(flags & DIGCF_DEVICEINTERFACE)) { set->dev[set->count] = i; set->nth[set->count++] = -1; continue; }
        GUID g; const char *p;
        for (int k = 0; interface_of(i, k, &g, &p) > 0 && set->count < 512; k++)
            if (guid && guid_eq(&g, guid)) { set->dev[set->count] = i; set->nth[set->count++] = k; }
    }
    pthread_mutex_unlock(&lock);
    return set;
}

EXPORT int SetupDiEnumDeviceInterfaces(void *h, void *devinfo, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data) {
    (void)devinfo;
    Set *set = h;
    if ((int)index >= set->count) return 0;
    data->InterfaceClassGuid = *guid; data->Flags = 1; data->Reserved = index + 1;
    return 1;
}

EXPORT int SetupDiGetDeviceInterfaceDetailW(void *h, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *devinfo) {
    Set *set = h;
    int at = (int)data->Reserved - 1;
    if (at < 0 || at >= set->count) return 0;
    pthread_mutex_lock(&lock);
    GUID g; const char *p = "";
    interface_of(set->dev[at], set->nth[at], &g, &p);
    uint32_t need = 4 + 2 * (utf16(p, NULL) + 1);
    int ok = detail && size >= need;
    if (ok) { WCHAR *w = (WCHAR *)((char *)detail + 4); w[utf16(p, w)] = 0; }
    pthread_mutex_unlock(&lock);
    if (required) *required = need;
    if (ok && devinfo) { devinfo->DevInst = set->dev[at] + 1; devinfo->Reserved = at + 1; }
    return ok;
}

EXPORT int SetupDiEnumDeviceInfo(void *h, uint32_t index, SP_DEVINFO_DATA *devinfo) {
    Set *set = h;
    if ((int)index >= set->count) return 0;
    devinfo->DevInst = set->dev[index] + 1; devinfo->Reserved = index + 1;
    return 1;
}

EXPORT int SetupDiDestroyDeviceInfoList(void *h) { free(h); return 1; }

/* ---- cfgmgr32 ---- */
static int relative(uint32_t *out, uint32_t inst, int sibling) {
    int i = devinst_index(inst);
    if (i < 0) return CR_NO_SUCH_DEVNODE;
    int parent = sibling ? secs[i].parent : i;
    for (int k = sibling ? i + 1 : 0; k < nsecs; k++)
        if (secs[k].kind == 'd' && secs[k].parent == parent && (sibling || k != i)) { *out = k + 1; return CR_SUCCESS; }
    return CR_NO_SUCH_DEVNODE;
}

EXPORT int CM_Get_Parent(uint32_t *out, uint32_t inst, uint32_t flags) {
    (void)flags;
    pthread_mutex_lock(&lock);
    int i = devinst_index(inst), r = CR_NO_SUCH_DEVNODE;
    if (i >= 0 && secs[i].parent >= 0) { *out = secs[i].parent + 1; r = CR_SUCCESS; }
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT int CM_Get_Child(uint32_t *out, uint32_t inst, uint32_t flags) {
    (void)flags; pthread_mutex_lock(&lock); int r = relative(out, inst, 0); pthread_mutex_unlock(&lock); return r;
}

EXPORT int CM_Get_Sibling(uint32_t *out, uint32_t inst, uint32_t flags) {
    (void)flags; pthread_mutex_lock(&lock); int r = relative(out, inst, 1); pthread_mutex_unlock(&lock); return r;
}

/* A string, a multi-string (every value of a repeated key) or a DWORD, with the length asked for. */
static int property(int sec, const char *key, int type, uint32_t *outtype, void *buf, uint32_t *len) {
    if (sec < 0) return CR_NO_SUCH_DEVNODE;
    if (!get(sec, key, 0)) return CR_NO_SUCH_VALUE;
    uint32_t need = 0;
    if (type == 4) need = 4;
    else for (int k = 0; get(sec, key, k) && (k == 0 || type == 7); k++) need += 2 * (utf16(get(sec, key, k), NULL) + 1);
    if (type == 7) need += 2;
    if (outtype) *outtype = type;
    if (!buf || *len < need) { *len = need; return CR_BUFFER_SMALL; }
    *len = need;
    if (type == 4) { uint32_t v = (uint32_t)num(sec, key, 0); memcpy(buf, &v, 4); return CR_SUCCESS; }
    WCHAR *w = buf;
    for (int k = 0; get(sec, key, k) && (k == 0 || type == 7); k++) { w += utf16(get(sec, key, k), w); *w++ = 0; }
    if (type == 7) *w = 0;
    return CR_SUCCESS;
}

EXPORT int CM_Get_DevNode_Registry_PropertyW(uint32_t inst, uint32_t prop, uint32_t *type, void *buf, uint32_t *len, uint32_t flags) {
    (void)flags;
    const char *key = prop == 1 ? "description" : prop == 2 ? "hardwareid" : prop == 5 ? "service" : prop == 8 ? "class"
        : prop == 10 ? "driver" : prop == 13 ? "friendlyname" : prop == 29 ? "address" : NULL;
    if (!key) return CR_NO_SUCH_VALUE;
    pthread_mutex_lock(&lock);
    int r = property(devinst_index(inst), key, prop == 2 ? 7 : prop == 29 ? 4 : 1, type, buf, len);
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t inst, uint32_t flags) {
    (void)flags;
    pthread_mutex_lock(&lock);
    int i = devinst_index(inst);
    long code = num(i, "problem", 0);
    pthread_mutex_unlock(&lock);
    if (i < 0) return CR_NO_SUCH_DEVNODE;
    *status = 0x2 | (code ? 0x400 : 0x8);   /* DN_DRIVER_LOADED, then DN_HAS_PROBLEM or DN_STARTED */
    *problem = (uint32_t)code;
    return CR_SUCCESS;
}

EXPORT int CM_Get_DevNode_PropertyW(uint32_t inst, const DEVPROPKEY *key, uint32_t *type, void *buf, uint32_t *len, uint32_t flags) {
    (void)flags;
    DEVPROPKEY bus = { { 0 }, 4 };
    parse_guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2", &bus.fmtid);
    if (!guid_eq(&key->fmtid, &bus.fmtid) || key->pid != bus.pid) return CR_NO_SUCH_VALUE;
    pthread_mutex_lock(&lock);
    uint32_t t = 0;
    int r = property(devinst_index(inst), "busdescription", 1, &t, buf, len);
    pthread_mutex_unlock(&lock);
    if (type) *type = 0x12;   /* DEVPROP_TYPE_STRING */
    return r;
}

/* ---- kernel32: a hub opens by its interface path; its handle names the device ---- */
EXPORT void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sa, uint32_t disp, uint32_t flags, void *tmpl) {
    (void)access; (void)share; (void)sa; (void)disp; (void)flags; (void)tmpl;
    long h = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nsecs && h < 0; i++) {
        GUID g; const char *p;
        for (int k = 0; secs[i].kind == 'd' && interface_of(i, k, &g, &p) > 0; k++)
            if (same_path(name, p) && num(i, "opens", 1)) { h = HANDLE_BASE + i; break; }
    }
    pthread_mutex_unlock(&lock);
    return (void *)h;
}

EXPORT int CloseHandle(void *h) { (void)h; return 1; }

static void put16(uint8_t *b, int at, long v) { b[at] = (uint8_t)v; b[at + 1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *b, int at, long v) { put16(b, at, v); put16(b, at + 2, v >> 16); }

static int port_sec(int hub, int number) {
    for (int i = 0; i < nsecs; i++) if (secs[i].kind == 'p' && secs[i].parent == hub && secs[i].number == number) return i;
    return -1;
}

/* ConnectionIndex, ActualLength, then a name: as much as fits, and the size it needs. */
static int named(uint8_t *out, uint32_t size, int head, const char *name, uint32_t *ret) {
    if (!name || size < (uint32_t)head) return 0;
    int n = utf16(name, NULL);
    WCHAR *w = calloc(n + 1, 2); utf16(name, w);
    uint32_t need = head + 2 * (n + 1);
    put32(out, 4, need);
    uint32_t room = size - head;
    memcpy(out + head, w, room < 2 * (uint32_t)(n + 1) ? room : 2 * (uint32_t)(n + 1));
    free(w);
    *ret = need < size ? need : size;
    return 1;
}

static const char *const protocol_bits[] = { "usb110", "usb200", "usb300", NULL };
static const char *const v2_bits[] = { "operating-superspeed", "superspeed-capable", "operating-superspeedplus", "superspeedplus-capable", NULL };
static const char *const connector_bits[] = { "user-connectable", "debug-capable", "multiple-companions", "type-c", NULL };

static int ioctl_answer(int hub, uint32_t code, const uint8_t *in, uint32_t insize, uint8_t *out, uint32_t size, uint32_t *ret) {
    int port = insize >= 4 ? (int)(in[0] | in[1] << 8 | in[2] << 16 | (uint32_t)in[3] << 24) : 0;
    int ports = (int)num(hub, "ports", 0);
    int s = port_sec(hub, port);
    uint8_t req[12];
    if (code == 0x220410 && insize >= 12) memcpy(req, in, 12);
    memset(out, 0, size);
    if (code == 0x220408) {                     /* IOCTL_USB_GET_NODE_INFORMATION */
        if (size < 76) return 0;
        out[4] = 71; out[5] = 0x29; out[6] = (uint8_t)ports;
        put16(out, 7, num(hub, "characteristics", 0));
        out[75] = (uint8_t)num(hub, "buspowered", 0);
        *ret = 76; return 1;
    }
    if (code == 0x220454) {                     /* IOCTL_USB_GET_HUB_INFORMATION_EX */
        if (size < 77 || !get(hub, "hubtype", 0)) return 0;
        put32(out, 0, num(hub, "hubtype", 0));
        put16(out, 4, num(hub, "highestport", ports));
        out[6] = 71; out[7] = 0x29; out[8] = (uint8_t)ports;
        *ret = 77; return 1;
    }
    if (port < 1 || port > ports) return 0;
    put32(out, 0, port);
    switch (code) {
    case 0x220448:                               /* IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX */
        if (size < 35) return 0;
        out[4] = 18; out[5] = 1; put16(out, 6, num(s, "bcdusb", 0));
        out[8] = (uint8_t)num(s, "class", 0); out[9] = (uint8_t)num(s, "subclass", 0); out[10] = (uint8_t)num(s, "protocol", 0);
        out[11] = 64; put16(out, 12, num(s, "vid", 0)); put16(out, 14, num(s, "pid", 0)); out[21] = 1;
        out[22] = (uint8_t)num(s, "config", 0); out[23] = (uint8_t)num(s, "speed", 0); out[24] = (uint8_t)num(s, "ishub", 0);
        put16(out, 25, num(s, "address", 0)); put32(out, 31, num(s, "status", 0));
        *ret = 35; return 1;
    case 0x22045C:                               /* IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX_V2 */
        if (size < 16 || !get(s, "protocols", 0)) return 0;
        put32(out, 4, 16); put32(out, 8, bits(s, "protocols", protocol_bits)); put32(out, 12, bits(s, "flags", v2_bits));
        *ret = 16; return 1;
    case 0x220458:                               /* IOCTL_USB_GET_PORT_CONNECTOR_PROPERTIES */
        if (size < 18 || !get(s, "connector", 0)) return 0;
        put32(out, 8, bits(s, "connector", connector_bits));
        put16(out, 14, num(s, "companionport", 0));
        return named(out, size, 16, get(s, "companionhub", 0) ? get(s, "companionhub", 0) : "", ret);
    case 0x220420:                               /* IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME */
        return named(out, size, 8, get(s, "driverkey", 0), ret);
    case 0x220414:                               /* IOCTL_USB_GET_NODE_CONNECTION_NAME */
        return named(out, size, 8, get(s, "hubname", 0), ret);
    case 0x220410: {                             /* IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION: configuration */
        if (size < 21 || insize < 12 || req[7] != 2 || !get(s, "maxpower", 0)) return 0;
        memcpy(out, req, 12);
        uint8_t *c = out + 12; uint32_t at = 9, room = size - 12;
        c[0] = 9; c[1] = 2; c[4] = 0; c[5] = 1;
        c[7] = (uint8_t)num(s, "attributes", 0x80); c[8] = (uint8_t)num(s, "maxpower", 0);
        for (int k = 0; get(s, "interface", k); k++) {
            unsigned cls = 0, sub = 0, pro = 0;
            sscanf(get(s, "interface", k), "%x %x %x", &cls, &sub, &pro);
            if (at + 9 <= room) { uint8_t *d = c + at; d[0] = 9; d[1] = 4; d[2] = (uint8_t)k; d[5] = cls; d[6] = sub; d[7] = pro; c[4]++; }
            at += 9;
        }
        put16(c, 2, at);
        *ret = 12 + (at < room ? at : room); return 1;
    }
    }
    return 0;
}

EXPORT int DeviceIoControl(void *h, uint32_t code, void *in, uint32_t insize, void *out, uint32_t outsize, uint32_t *ret, void *ov) {
    (void)ov;
    uint32_t got = 0;
    pthread_mutex_lock(&lock);
    long hub = (long)h - HANDLE_BASE;
    int ok = hub >= 0 && hub < nsecs && secs[hub].kind == 'd' && out && ioctl_answer((int)hub, code, in, in ? insize : 0, out, outsize, &got);
    pthread_mutex_unlock(&lock);
    if (ret) *ret = got;
    return ok;
}

/* ---- user32: notifications, sent as Mono's X11 posted messages ---- */
static uint32_t windows[64]; static int nwindows;
static pthread_t watcher; static int watching;

static void notify_all(void) {
    static xcb_connection_t *xc; static xcb_atom_t atom;
    if (!xc) {
        xc = xcb_connect(NULL, NULL);
        if (xcb_connection_has_error(xc)) { xcb_disconnect(xc); xc = NULL; return; }
        const char *name = "_SWF_PostMessageAtom";
        xcb_intern_atom_reply_t *r = xcb_intern_atom_reply(xc, xcb_intern_atom(xc, 0, (uint16_t)strlen(name), name), NULL);
        atom = r ? r->atom : 0; free(r);
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nwindows; i++) {
        if (!windows[i]) continue;
        xcb_client_message_event_t ev;
        memset(&ev, 0, sizeof ev);
        ev.response_type = XCB_CLIENT_MESSAGE; ev.format = 32; ev.window = windows[i]; ev.type = atom;
        ev.data.data32[0] = windows[i]; ev.data.data32[1] = 0x0219; ev.data.data32[2] = 0x0007;   /* WM_DEVICECHANGE, DBT_DEVNODES_CHANGED */
        xcb_send_event(xc, 0, windows[i], XCB_EVENT_MASK_NO_EVENT, (const char *)&ev);
    }
    pthread_mutex_unlock(&lock);
    xcb_flush(xc);
    xcb_generic_event_t *e;   /* errors for windows already gone are dropped */
    while ((e = xcb_poll_for_event(xc))) free(e);
}

static void *watch(void *arg) {
    (void)arg;
    struct stat last, st;
    int have = stat(path(), &last) == 0;
    for (;;) {
        usleep(500 * 1000);
        int now = stat(path(), &st) == 0;
        if (now == have && (!now || (st.st_size == last.st_size && st.st_mtim.tv_sec == last.st_mtim.tv_sec && st.st_mtim.tv_nsec == last.st_mtim.tv_nsec))) continue;
        have = now; last = st;
        notify_all();
    }
    return NULL;
}

EXPORT void *RegisterDeviceNotificationW(void *hwnd, void *filter, uint32_t flags) {
    (void)filter; (void)flags;
    pthread_mutex_lock(&lock);
    int slot = nwindows < 64 ? nwindows++ : -1;
    if (slot >= 0) windows[slot] = (uint32_t)(uintptr_t)hwnd;
    if (!watching) watching = pthread_create(&watcher, NULL, watch, NULL) == 0;
    pthread_mutex_unlock(&lock);
    return slot < 0 ? NULL : (void *)(uintptr_t)(slot + 1);
}

EXPORT int UnregisterDeviceNotification(void *h) {
    int slot = (int)(uintptr_t)h - 1;
    pthread_mutex_lock(&lock);
    if (slot >= 0 && slot < nwindows) windows[slot] = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}
