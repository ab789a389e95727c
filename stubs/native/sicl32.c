/* Stand-in for the SICL instrument I/O library (sicl32.dll): the GPIB, VXI, USB and serial interfaces of the setting
   SICL_SIM_INTERFACES with their GPIB listeners and USB instruments, the remote names LAN hosts serve, and LAN sessions;
   instruments are simulated on 127.0.0.1. */
#include <stdio.h>
#include <ctype.h>
#include <string.h>
#include <strings.h>
#include <stdlib.h>
#include <errno.h>
#include <poll.h>
#include <unistd.h>
#include <pthread.h>
#include <time.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <arpa/inet.h>

/* Error numbers, shared with the callers' constant holders (001 src/Discovery/VisaConstants.cs,
   src/TMFrameworkInstrumentIO/SiclConstants.cs; the GPIB agents take 8 for a find the interface does not support). */
enum { ERR_NONE = 0, ERR_SYNTAX = 1, ERR_BADADDR = 3, ERR_BADID = 4, ERR_PARAM = 5, ERR_NOCONN = 6, ERR_NOTSUPP = 8,
       ERR_NOINTF = 10, ERR_LOCKED = 11, ERR_TIMEOUT = 15, ERR_NOTFOUND = 20 };

/* igetintftype's kinds, numbered as the callers compare them (GPIB 1: the remote GPIB agent; USB 12: the remote USB
   agent), and igetsesstype's session types. */
enum { INTF_GPIB = 1, INTF_VXI = 2, INTF_SERIAL = 3, INTF_LAN = 5, INTF_USB = 12 };
enum { SESS_DEVICE = 0, SESS_INTERFACE = 1 };

/* icmd requests, as the agents send them: the find list (a byte buffer: [0] sub-command, [1] size / 256, [3] offset of
   the entry found), a listener's presence and open sessions (int[2] = primary, secondary address), the interface's own
   bus address (the GPIB-PCI and the GPIB-USB agents' codes) and system-controller role (int[1]), the LAN interface's
   sync (int[1] = timeout in ms), and the VXI mainframe locate (int[2]). */
enum { CMD_FIND = 32, CMD_INFO = 40, CMD_SEARCH = 41, CMD_BUSADDR = 0x2000A, CMD_SYSCTL = 0x20014, CMD_BUSADDR_USB = 0x60001,
       CMD_LAN_SYNC = 0x60002, CMD_VXI_LOCATE = 0x70005 };
enum { FIND_OPEN = 31, FIND_NEXT = 32, FIND_CLOSE = 33 };

/* igpibbusstatus requests: the interface in remote, the NDAC line (3, and 9 as the GPIB-USB agent names it), its bus
   address. */
enum { BUS_REM = 1, BUS_NDAC = 3, BUS_ADDR = 8, BUS_NDAC_USB = 9 };

static __thread int last_error;

static int fail(int error) { last_error = error; return error; }

/* iread's reasons: the buffer is full, the END indicator came (a new line ends a message here). */
enum { TERM_MAXCNT = 1, TERM_END = 4 };

/* SICL_SIM_INTERFACES: ';'-separated entries, each a SICL address:
     gpib0  vxi0  usb0  COM1             an interface (its kind from its name: gpib or hpib, vxi, usb, COM)
     gpib0,5=5025  gpib0,7,3=5026        a GPIB listener at primary[,secondary] address; its I/O goes to 127.0.0.1:port
     usb0[2391::4660::MY001::0]=5025     a USB instrument (vendor::product::serial::interface number, decimal or 0x)
     lan[127.0.0.1]=gpib0,usb0,COM1      the remote names a LAN host serves; it refuses any other. A served interface name
                                         is that interface of this setting seen through the host; another name (inst0)
                                         is a LAN instrument.
   A LAN host the setting does not name serves every name as the LAN instrument. LAN instruments are on 127.0.0.1 at
   the port of SICL_SIM_LAN_PORT, whatever host the address names. The setting is read again at each use. */
#define MAXCFG 64
typedef struct { char intf[32]; int prim, sec, port; char usb[96]; } instr_t;   /* usb[0] == 0: a GPIB listener */
typedef struct { char host[64], names[256]; } host_t;
static struct { char intf[MAXCFG][32]; int nintf, ninstr, nhost; instr_t instr[MAXCFG]; host_t host[16]; } cfg;

/* An address's interface name, kind and device part: ",primary[,secondary]" or "[usb id]". */
typedef struct { char name[32], usb[96]; int kind, dev, prim, sec; } addr_t;

static int kind_of(const char *name)
{
    if (!strncasecmp(name, "gpib", 4) || !strncasecmp(name, "hpib", 4)) return INTF_GPIB;
    if (!strncasecmp(name, "vxi", 3)) return INTF_VXI;
    if (!strncasecmp(name, "usb", 3)) return INTF_USB;
    if (!strncasecmp(name, "com", 3)) return INTF_SERIAL;
    if (!strncasecmp(name, "lan", 3)) return INTF_LAN;
    return 0;
}

/* 0 for an address that is no interface or device of a known kind. */
static int parse_addr(const char *s, addr_t *a)
{
    size_t n = strcspn(s, ",[");
    memset(a, 0, sizeof *a);
    a->prim = a->sec = -1;
    a->kind = kind_of(s);
    if (!a->kind || a->kind == INTF_LAN || n == 0 || n >= sizeof a->name) return 0;
    snprintf(a->name, sizeof a->name, "%.*s", (int)n, s);
    if (s[n] == ',') {
        char *end;
        a->dev = 1;
        a->prim = (int)strtol(s + n + 1, &end, 10);
        if (*end == ',') a->sec = (int)strtol(end + 1, &end, 10);
        if (end == s + n + 1 || *end) return 0;
        return a->kind != INTF_GPIB || (a->prim >= 0 && a->prim <= 30 && a->sec >= -1 && a->sec <= 30);
    }
    if (s[n] == '[') {
        char serial[64] = "";
        char *end;
        long vendor = strtol(s + n + 1, &end, 0), product = -1, number = 0;
        if (!strncmp(end, "::", 2)) product = strtol(end + 2, &end, 0);
        if (!strncmp(end, "::", 2)) { size_t k = strcspn(end + 2, ":]"); snprintf(serial, sizeof serial, "%.*s", (int)k, end + 2); end += 2 + k; }
        if (!strncmp(end, "::", 2)) number = strtol(end + 2, &end, 0);
        if (a->kind != INTF_USB || product < 0 || !serial[0] || strcmp(end, "]")) return 0;
        a->dev = 1;
        snprintf(a->usb, sizeof a->usb, "%ld::%ld::%s::%ld", vendor, product, serial, number);
        return 1;
    }
    return s[n] == '\0';
}

static int by_address(const void *x, const void *y)
{
    const instr_t *a = x, *b = y;
    int c = strcasecmp(a->intf, b->intf);
    return c ? c : a->prim != b->prim ? a->prim - b->prim : a->sec != b->sec ? a->sec - b->sec : strcmp(a->usb, b->usb);
}

static int has_intf(const char *name)
{
    for (int i = 0; i < cfg.nintf; i++)
        if (!strcasecmp(cfg.intf[i], name)) return 1;
    return 0;
}

/* Reads the setting into cfg (the caller holds mx); a listener or instrument list comes sorted by address. */
static void load(void)
{
    const char *env = getenv("SICL_SIM_INTERFACES");
    cfg.nintf = cfg.ninstr = cfg.nhost = 0;
    if (env == NULL) return;
    char *copy = strdup(env), *save = NULL;
    for (char *tok = strtok_r(copy, ";", &save); tok; tok = strtok_r(NULL, ";", &save)) {
        while (isspace((unsigned char)*tok)) tok++;
        char *value = strchr(tok, '=');
        if (value) *value++ = '\0';
        addr_t a;
        if (!strncasecmp(tok, "lan[", 4) && strchr(tok, ']') && value && cfg.nhost < 16) {
            host_t *h = &cfg.host[cfg.nhost++];
            snprintf(h->host, sizeof h->host, "%.*s", (int)(strchr(tok, ']') - tok - 4), tok + 4);
            snprintf(h->names, sizeof h->names, "%s", value);
        } else if (parse_addr(tok, &a)) {
            if (!has_intf(a.name) && cfg.nintf < MAXCFG) snprintf(cfg.intf[cfg.nintf++], sizeof cfg.intf[0], "%s", a.name);
            if (a.dev && (a.kind == INTF_GPIB || a.kind == INTF_USB) && value && cfg.ninstr < MAXCFG) {
                instr_t *d = &cfg.instr[cfg.ninstr++];
                snprintf(d->intf, sizeof d->intf, "%s", a.name);
                snprintf(d->usb, sizeof d->usb, "%s", a.usb);
                d->prim = a.prim;
                d->sec = a.sec;
                d->port = atoi(value);
            }
        }
    }
    free(copy);
    qsort(cfg.instr, cfg.ninstr, sizeof cfg.instr[0], by_address);
}

/* The instrument at a GPIB address or USB id of an interface, or NULL. */
static const instr_t *instrument(const char *intf, int prim, int sec, const char *usb)
{
    for (int i = 0; i < cfg.ninstr; i++) {
        const instr_t *d = &cfg.instr[i];
        if (!strcasecmp(d->intf, intf) && (usb[0] ? !strcmp(d->usb, usb) : !d->usb[0] && d->prim == prim && d->sec == sec)) return d;
    }
    return NULL;
}

/* -1 when the setting does not name the host, else whether it serves the remote name (up to ',' or '['). */
static int serves(const char *host, size_t hostlen, const char *remote)
{
    size_t n = strcspn(remote, ",[");
    for (int i = 0; i < cfg.nhost; i++) {
        if (strlen(cfg.host[i].host) != hostlen || strncasecmp(cfg.host[i].host, host, hostlen)) continue;
        for (const char *p = cfg.host[i].names; *p; p += strspn(p, ", ")) {
            size_t k = strcspn(p, ", ");
            if (k == n && !strncasecmp(p, remote, n)) return 1;
            p += k;
        }
        return 0;
    }
    return -1;
}

/* Sessions: an interface session (find list, bus state) or a device session, whose I/O goes over TCP to its simulated
   instrument (fd >= 0) or, with no instrument there, nowhere. Session id = index + 1. */
#define MAX_SESSIONS 64
typedef struct {
    int used, fd, timeout_ms, locks, kind, dev, prim, sec;
    int find;                           /* the next find-list entry; -1: no list open */
    int atn, nlisten, listen[16][2];    /* GPIB interface sessions: the ATN line and the addressed listeners */
    char intf[32], host[64];            /* the interface's name and the LAN host it is reached through ("": none) */
    char device[256];                   /* what a lock covers */
} session_t;
static session_t sessions[MAX_SESSIONS];
static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Locks mx and gives the open session, or NULL (mx unlocked, the error set) when the id is not open or the session is not
   of the kind asked (0: any) or not an interface session when one is asked for. */
static session_t *take(int id, int kind, int interface_only)
{
    pthread_mutex_lock(&mx);
    load();
    session_t *s = id > 0 && id <= MAX_SESSIONS && sessions[id - 1].used ? &sessions[id - 1] : NULL;
    int error = s == NULL ? ERR_BADID : (kind && s->kind != kind) || (interface_only && s->dev) ? ERR_NOTSUPP : ERR_NONE;
    if (error == ERR_NONE) return s;
    pthread_mutex_unlock(&mx);
    fail(error);
    return NULL;
}

static int done(int error)
{
    pthread_mutex_unlock(&mx);
    return error ? fail(error) : ERR_NONE;
}

/* The session's socket, or -1 (ERR_BADID for an id that is not open, ERR_NOCONN for a session with no instrument). */
static int session_fd(int id, int *timeout_ms)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return -1;
    int fd = s->fd;
    if (timeout_ms) *timeout_ms = s->timeout_ms;
    done(fd < 0 ? ERR_NOCONN : ERR_NONE);
    return fd;
}

/* A TCP connection to the simulated instrument on 127.0.0.1 at the port, or -1. */
static int connect_port(int port)
{
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)port);
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);   /* instruments are always simulated on this machine */
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    if (fd >= 0 && connect(fd, (struct sockaddr *)&a, sizeof a) < 0) { close(fd); fd = -1; }
    if (fd >= 0) setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    return fd;
}

/* An open needs an interface of the setting, the LAN interface ("lan"), or a remote name of a LAN host
   ("lan[host]:name" or "lan;protocol[host]:name"). A device session opens whether or not an instrument is there. */
int iopen(const char *addr)
{
    session_t s;
    addr_t a;
    if (addr == NULL || addr[0] == '\0') { fail(ERR_SYNTAX); return 0; }
    memset(&s, 0, sizeof s);
    s.fd = s.find = -1;
    const char *lb = strchr(addr, '['), *rb = lb ? strchr(lb, ']') : NULL, *target = addr;
    int error = ERR_NONE, port = 0, lan = kind_of(addr) == INTF_LAN;
    pthread_mutex_lock(&mx);
    load();
    if (lan) {
        target = NULL;
        if (lb == NULL) s.kind = INTF_LAN;
        else if (rb == NULL) error = ERR_SYNTAX;
        else if (rb[1] != ':' || rb[2] == '\0') error = ERR_BADADDR;   /* no remote device named */
        else {
            int served = serves(lb + 1, rb - lb - 1, rb + 2);
            const char *lanport = getenv("SICL_SIM_LAN_PORT");
            snprintf(s.host, sizeof s.host, "%.*s", (int)(rb - lb - 1), lb + 1);
            if (served == 0) error = ERR_NOCONN;
            else if (served == 1 && kind_of(rb + 2) && kind_of(rb + 2) != INTF_LAN) target = rb + 2;
            else if ((port = lanport ? atoi(lanport) : 0) <= 0) error = ERR_NOCONN;
            else { s.kind = INTF_LAN; s.dev = 1; }
        }
    }
    if (target != NULL) {
        if (!parse_addr(target, &a)) error = kind_of(target) ? ERR_SYNTAX : ERR_NOINTF;
        else if (!lan && !has_intf(a.name)) error = ERR_NOINTF;
        else {
            const instr_t *d = a.dev ? instrument(a.name, a.prim, a.sec, a.usb) : NULL;
            port = d ? d->port : 0;
            s.kind = a.kind;
            s.dev = a.dev;
            s.prim = a.prim;
            s.sec = a.sec;
            snprintf(s.intf, sizeof s.intf, "%s", a.name);
        }
    }
    pthread_mutex_unlock(&mx);
    if (error == ERR_NONE && port > 0 && (s.fd = connect_port(port)) < 0) error = ERR_NOCONN;
    if (error) { fail(error); return 0; }
    snprintf(s.device, sizeof s.device, "%s", lan && lb ? lb : addr);
    for (char *c = s.device; *c; c++) *c = (char)tolower((unsigned char)*c);
    s.used = 1;
    pthread_mutex_lock(&mx);
    int i;
    for (i = 0; i < MAX_SESSIONS && sessions[i].used; i++);
    if (i < MAX_SESSIONS) sessions[i] = s;
    pthread_mutex_unlock(&mx);
    if (i == MAX_SESSIONS) { if (s.fd >= 0) close(s.fd); fail(ERR_NOCONN); return 0; }
    return i + 1;
}

int iclose(int id)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return ERR_BADID;
    int fd = s->fd;
    s->used = 0;
    done(ERR_NONE);
    if (fd >= 0) close(fd);
    return ERR_NONE;
}

/* The session's I/O and lock timeout in milliseconds; 0 waits for ever. */
int itimeout(int id, int tval)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return ERR_BADID;
    if (tval >= 0) s->timeout_ms = tval;
    return done(tval < 0 ? ERR_PARAM : ERR_NONE);
}

/* A lock keeps the other sessions to the same device out; ilock waits up to the timeout for them to unlock. */
int ilock(int id)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return ERR_BADID;
    long long deadline = now_ms() + s->timeout_ms;
    for (;;) {
        int busy = 0;
        for (int i = 0; i < MAX_SESSIONS; i++)
            if (i != id - 1 && sessions[i].used && sessions[i].locks && !strcmp(sessions[i].device, s->device)) busy = 1;
        if (!busy) s->locks++;
        int timeout_ms = s->timeout_ms;
        pthread_mutex_unlock(&mx);
        if (!busy) return ERR_NONE;
        if (timeout_ms && now_ms() >= deadline) return fail(ERR_TIMEOUT);
        usleep(10000);
        if ((s = take(id, 0, 0)) == NULL) return ERR_BADID;
    }
}

int iunlock(int id)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return ERR_BADID;
    int held = s->locks;
    if (held) s->locks--;
    return done(held ? ERR_NONE : ERR_PARAM);
}

/* Reads up to bufsize bytes; a new line is the END of the instrument's message. */
int iread(int id, char *buf, int bufsize, int *reason, int *actualcnt)
{
    int timeout_ms, n = 0, result = ERR_NONE;
    if (reason) *reason = 0;
    if (actualcnt) *actualcnt = 0;
    int fd = session_fd(id, &timeout_ms);
    if (fd < 0) return last_error;
    long long deadline = now_ms() + timeout_ms;
    while (result == ERR_NONE) {
        if (n == bufsize) { if (reason) *reason = TERM_MAXCNT; break; }
        struct pollfd p = {fd, POLLIN, 0};
        long long left = timeout_ms ? deadline - now_ms() : 50;
        int r = poll(&p, 1, left < 0 ? 0 : left > 50 ? 50 : (int)left);
        if (r < 0 && errno != EINTR) result = fail(ERR_NOCONN);
        else if (r <= 0) { if (timeout_ms && now_ms() >= deadline) result = fail(ERR_TIMEOUT); }
        else if (recv(fd, buf + n, 1, 0) != 1) result = fail(ERR_NOCONN);
        else if (buf[n++] == '\n') { if (reason) *reason = TERM_END; break; }
    }
    if (actualcnt) *actualcnt = n;
    return result;
}

/* With endi, the END of the message travels as a closing new line. */
int iwrite(int id, const char *buf, int datalen, int endi, int *actualcnt)
{
    int n = 0;
    if (actualcnt) *actualcnt = 0;
    int fd = session_fd(id, NULL);
    if (fd < 0) return last_error;
    while (n < datalen) {
        ssize_t r = send(fd, buf + n, datalen - n, MSG_NOSIGNAL);
        if (r <= 0) { if (actualcnt) *actualcnt = n; return fail(ERR_NOCONN); }
        n += (int)r;
    }
    if (actualcnt) *actualcnt = n;
    if (endi && (datalen == 0 || buf[datalen - 1] != '\n') && send(fd, "\n", 1, MSG_NOSIGNAL) != 1) return fail(ERR_NOCONN);
    return ERR_NONE;
}

/* The find list of an interface session: its GPIB listeners (primary, then secondary or 255, at the entry's offset) or
   USB instruments (their id as text), in address order; past the last one, ERR_NOTFOUND. */
static int find(session_t *s, unsigned char *buf)
{
    size_t size = buf[1] * 256u;
    if (size < 8) return ERR_PARAM;
    if (buf[0] == FIND_OPEN) s->find = 0;
    else if (buf[0] == FIND_CLOSE) s->find = -1;
    else if (buf[0] != FIND_NEXT || s->find < 0) return ERR_PARAM;
    else {
        const instr_t *d = NULL;
        for (int i = 0, k = 0; i < cfg.ninstr && d == NULL; i++)
            if (!strcasecmp(cfg.instr[i].intf, s->intf) && (s->kind == INTF_USB) == (cfg.instr[i].usb[0] != 0) && k++ == s->find)
                d = &cfg.instr[i];
        if (d == NULL) return ERR_NOTFOUND;
        s->find++;
        buf[2] = 0;
        buf[3] = 4;
        if (d->usb[0]) snprintf((char *)buf + 4, size - 4, "%s", d->usb);
        else { buf[4] = (unsigned char)d->prim; buf[5] = d->sec < 0 ? 255 : (unsigned char)d->sec; }
    }
    return ERR_NONE;
}

/* Search: [0] the open device sessions to the address, [1] the open interface sessions of the interface. */
static void count_sessions(const session_t *s, int *arg)
{
    int devices = 0, interfaces = 0;
    for (int i = 0; i < MAX_SESSIONS; i++) {
        const session_t *o = &sessions[i];
        if (!o->used || o->kind != INTF_GPIB || strcasecmp(o->intf, s->intf) || strcasecmp(o->host, s->host)) continue;
        if (!o->dev) interfaces++;
        else if (o->prim == arg[0] && o->sec == arg[1]) devices++;
    }
    arg[0] = devices;
    arg[1] = interfaces;
}

/* A GPIB interface's own bus address in this process: 21 until an icmd sets it. */
static int *bus_address(const session_t *s)
{
    static struct { char key[100]; int addr; } known[16];
    static int n;
    char key[100];
    snprintf(key, sizeof key, "%s@%s", s->intf, s->host);
    for (int i = 0; i < n; i++)
        if (!strcasecmp(known[i].key, key)) return &known[i].addr;
    int i = n < 16 ? n++ : 15;
    snprintf(known[i].key, sizeof known[i].key, "%s", key);
    known[i].addr = 21;
    return &known[i].addr;
}

/* The VXI mainframe's locate request shows as a line on standard error and in the file SICL_SIM_LOG (if set). */
static void locate(const session_t *s, const int *arg)
{
    const char *log = getenv("SICL_SIM_LOG");
    FILE *f = log ? fopen(log, "a") : NULL;
    fprintf(stderr, "sicl32: %s: locate 0x%x 0x%x\n", s->intf, (unsigned)arg[0], (unsigned)arg[1]);
    if (f) { fprintf(f, "%s: locate 0x%x 0x%x\n", s->intf, (unsigned)arg[0], (unsigned)arg[1]); fclose(f); }
}

/* The requests the agents send (see CMD_*); any other, or one the session's interface does not have, is not supported. */
int icmd(int id, int cmd, void *data)
{
    int *arg = data, error = ERR_NONE;
    session_t *s = take(id, 0, 1);
    if (s == NULL) return last_error;
    int gpib = s->kind == INTF_GPIB;
    if (data == NULL) error = ERR_PARAM;
    else if (cmd == CMD_FIND && (gpib || s->kind == INTF_USB)) error = find(s, data);
    else if (cmd == CMD_INFO && gpib) arg[0] = instrument(s->intf, arg[0], arg[1], "") != NULL;
    else if (cmd == CMD_SEARCH && gpib) count_sessions(s, arg);
    else if ((cmd == CMD_BUSADDR || cmd == CMD_BUSADDR_USB) && gpib) {
        if (arg[0] < 0 || arg[0] > 30) error = ERR_PARAM;
        else *bus_address(s) = arg[0];
    }
    else if (cmd == CMD_SYSCTL && gpib) error = arg[0] == 0 || arg[0] == 1 ? ERR_NONE : ERR_PARAM;
    else if (cmd == CMD_LAN_SYNC && s->kind == INTF_LAN) error = arg[0] >= 0 ? ERR_NONE : ERR_PARAM;
    else if (cmd == CMD_VXI_LOCATE && s->kind == INTF_VXI) locate(s, arg);
    else error = ERR_NOTSUPP;
    return done(error);
}

int igetintftype(int id, int *pdata)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return last_error;
    if (pdata) *pdata = s->kind;
    return done(pdata ? ERR_NONE : ERR_PARAM);
}

int igetsesstype(int id, int *pdata)
{
    session_t *s = take(id, 0, 0);
    if (s == NULL) return last_error;
    if (pdata) *pdata = s->dev ? SESS_DEVICE : SESS_INTERFACE;
    return done(pdata ? ERR_NONE : ERR_PARAM);
}

/* A listener holds NDAC: with ATN asserted every device on the bus does, without it the addressed listeners do. */
static int ndac(const session_t *s)
{
    for (int i = 0; i < cfg.ninstr; i++) {
        const instr_t *d = &cfg.instr[i];
        if (strcasecmp(d->intf, s->intf) || d->usb[0]) continue;
        if (s->atn) return 1;
        for (int k = 0; k < s->nlisten; k++)
            if (s->listen[k][0] == d->prim && s->listen[k][1] == d->sec) return 1;
    }
    return 0;
}

int igpibbusstatus(int id, int request, int *result)
{
    int error = ERR_NONE;
    session_t *s = take(id, INTF_GPIB, 0);
    if (s == NULL) return last_error;
    if (result == NULL) error = ERR_PARAM;
    else if (request == BUS_REM) *result = 0;      /* the interface is the controller, never in remote */
    else if (request == BUS_NDAC || request == BUS_NDAC_USB) *result = ndac(s);
    else if (request == BUS_ADDR) *result = *bus_address(s);
    else error = ERR_PARAM;
    return done(error);
}

int igpibatnctl(int id, int atnval)
{
    session_t *s = take(id, INTF_GPIB, 1);
    if (s == NULL) return last_error;
    s->atn = atnval != 0;
    return done(ERR_NONE);
}

/* Bus commands, sent with ATN asserted (it stays so): unlisten (63) and listen addresses (32 + primary, then 96 +
   secondary) choose the addressed listeners; talk addresses and the other commands change nothing here. */
int igpibsendcmd(int id, const char *buf, int length)
{
    session_t *s = take(id, INTF_GPIB, 1);
    if (s == NULL) return last_error;
    if (length < 0 || (buf == NULL && length > 0)) return done(ERR_PARAM);
    s->atn = 1;
    for (int i = 0; i < length; i++) {
        int c = buf[i] & 0x7f;
        if (c == 63) s->nlisten = 0;
        else if (c >= 32 && c < 63 && s->nlisten < 16) { s->listen[s->nlisten][0] = c - 32; s->listen[s->nlisten++][1] = -1; }
        else if (c >= 96 && c < 127 && s->nlisten > 0) s->listen[s->nlisten - 1][1] = c - 96;
    }
    return done(ERR_NONE);
}

/* The VXI resource manager's record of a device: the setting names no VXI device, so it knows none. */
int ivxirminfo(int id, int laddr, void *info)
{
    return take(id, INTF_VXI, 0) == NULL ? last_error : done(ERR_NOTFOUND);
}

/* Waits for the VXI devices (none) to reach normal operation. */
int ivxiwaitnormop(int id)
{
    return take(id, INTF_VXI, 0) == NULL ? last_error : done(ERR_NONE);
}

/* Re-reads the interface configuration: the setting is read at each use. */
void sicl_read_hw_info(void) { }

int igeterrno(void) { return last_error; }

const char *igeterrstr(int error)
{
    switch (error) {
    case ERR_NONE: return "No error";
    case ERR_SYNTAX: return "Syntax error";
    case ERR_BADADDR: return "Bad address";
    case ERR_BADID: return "Invalid INST";
    case ERR_PARAM: return "Invalid parameter";
    case ERR_NOCONN: return "No connection";
    case ERR_NOTSUPP: return "Operation not supported";
    case ERR_NOINTF: return "Interface is not active";
    case ERR_LOCKED: return "Locked by another user";
    case ERR_TIMEOUT: return "Timeout occurred";
    case ERR_NOTFOUND: return "Not found";
    default: return "Unknown error";
    }
}
