/* Stand-in for the SICL instrument I/O library (sicl32.dll): no GPIB, USB, VXI or serial interface; LAN sessions reach the simulated instrument on 127.0.0.1. */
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
   src/TMFrameworkInstrumentIO/SiclConstants.cs). */
enum { ERR_NONE = 0, ERR_SYNTAX = 1, ERR_BADADDR = 3, ERR_BADID = 4, ERR_PARAM = 5, ERR_NOCONN = 6,
       ERR_NOINTF = 10, ERR_LOCKED = 11, ERR_TIMEOUT = 15, ERR_NOTFOUND = 20 };

static __thread int last_error;

static int fail(int error) { last_error = error; return error; }

/* iread's reasons: the buffer is full, the END indicator came (a new line ends a message here). */
enum { TERM_MAXCNT = 1, TERM_END = 4 };

/* LAN sessions: "lan[host]:name" or "lan;protocol[host]:name" is a TCP connection to the simulated instrument on
   127.0.0.1 at the port of the setting SICL_SIM_LAN_PORT, whatever host the address names. Session id = index + 1. */
#define MAX_SESSIONS 64
static struct { int used, fd, timeout_ms, locks; char device[256]; } sessions[MAX_SESSIONS];
static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* The session's socket, or -1 (and ERR_BADID) for an id that is not open. */
static int session_fd(int id, int *timeout_ms)
{
    int fd = -1;
    pthread_mutex_lock(&mx);
    if (id > 0 && id <= MAX_SESSIONS && sessions[id - 1].used) {
        fd = sessions[id - 1].fd;
        if (timeout_ms) *timeout_ms = sessions[id - 1].timeout_ms;
    }
    pthread_mutex_unlock(&mx);
    if (fd < 0) fail(ERR_BADID);
    return fd;
}

/* An open needs an interface; only LAN exists here, and only while the simulated instrument's port is set. */
int iopen(const char *addr)
{
    if (addr == NULL || addr[0] == '\0') { fail(ERR_SYNTAX); return 0; }
    if (strncasecmp(addr, "lan", 3) != 0) { fail(ERR_NOINTF); return 0; }
    const char *lb = strchr(addr, '['), *rb = lb ? strchr(lb, ']') : NULL;
    if (rb == NULL) { fail(lb ? ERR_SYNTAX : ERR_NOCONN); return 0; }   /* the LAN interface itself: not simulated */
    if (rb[1] != ':' || rb[2] == '\0') { fail(ERR_BADADDR); return 0; }   /* no remote device named */
    const char *port = getenv("SICL_SIM_LAN_PORT");
    if (port == NULL || atoi(port) <= 0) { fail(ERR_NOCONN); return 0; }
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    a.sin_port = htons((unsigned short)atoi(port));
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);   /* instruments are always simulated on this machine */
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    if (fd < 0 || connect(fd, (struct sockaddr *)&a, sizeof a) < 0) { if (fd >= 0) close(fd); fail(ERR_NOCONN); return 0; }
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    pthread_mutex_lock(&mx);
    int i;
    for (i = 0; i < MAX_SESSIONS && sessions[i].used; i++);
    if (i < MAX_SESSIONS) {
        sessions[i].used = 1;
        sessions[i].fd = fd;
        sessions[i].timeout_ms = 0;
        sessions[i].locks = 0;
        snprintf(sessions[i].device, sizeof sessions[i].device, "%s", lb);
        for (char *c = sessions[i].device; *c; c++) *c = (char)tolower((unsigned char)*c);
    }
    pthread_mutex_unlock(&mx);
    if (i == MAX_SESSIONS) { close(fd); fail(ERR_NOCONN); return 0; }
    return i + 1;
}

int iclose(int id)
{
    int fd = session_fd(id, NULL);
    if (fd < 0) return ERR_BADID;
    pthread_mutex_lock(&mx);
    sessions[id - 1].used = 0;
    pthread_mutex_unlock(&mx);
    close(fd);
    return ERR_NONE;
}

/* The session's I/O and lock timeout in milliseconds; 0 waits for ever. */
int itimeout(int id, int tval)
{
    if (session_fd(id, NULL) < 0) return ERR_BADID;
    if (tval < 0) return fail(ERR_PARAM);
    pthread_mutex_lock(&mx);
    sessions[id - 1].timeout_ms = tval;
    pthread_mutex_unlock(&mx);
    return ERR_NONE;
}

/* A lock keeps the other sessions to the same device out; ilock waits up to the timeout for them to unlock. */
int ilock(int id)
{
    int timeout_ms;
    if (session_fd(id, &timeout_ms) < 0) return ERR_BADID;
    long long deadline = now_ms() + timeout_ms;
    for (;;) {
        int busy = 0;
        pthread_mutex_lock(&mx);
        for (int i = 0; i < MAX_SESSIONS; i++)
            if (i != id - 1 && sessions[i].used && sessions[i].locks && !strcmp(sessions[i].device, sessions[id - 1].device)) busy = 1;
        if (!busy) sessions[id - 1].locks++;
        pthread_mutex_unlock(&mx);
        if (!busy) return ERR_NONE;
        if (timeout_ms && now_ms() >= deadline) return fail(ERR_TIMEOUT);
        usleep(10000);
    }
}

int iunlock(int id)
{
    if (session_fd(id, NULL) < 0) return ERR_BADID;
    int held;
    pthread_mutex_lock(&mx);
    held = sessions[id - 1].locks;
    if (held) sessions[id - 1].locks--;
    pthread_mutex_unlock(&mx);
    return held ? ERR_NONE : fail(ERR_PARAM);
}

/* Reads up to bufsize bytes; a new line is the END of the instrument's message. */
int iread(int id, char *buf, int bufsize, int *reason, int *actualcnt)
{
    int timeout_ms, n = 0, result = ERR_NONE;
    if (reason) *reason = 0;
    if (actualcnt) *actualcnt = 0;
    int fd = session_fd(id, &timeout_ms);
    if (fd < 0) return ERR_BADID;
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
    if (fd < 0) return ERR_BADID;
    while (n < datalen) {
        ssize_t r = send(fd, buf + n, datalen - n, MSG_NOSIGNAL);
        if (r <= 0) { if (actualcnt) *actualcnt = n; return fail(ERR_NOCONN); }
        n += (int)r;
    }
    if (actualcnt) *actualcnt = n;
    if (endi && (datalen == 0 || buf[datalen - 1] != '\n') && send(fd, "\n", 1, MSG_NOSIGNAL) != 1) return fail(ERR_NOCONN);
    return ERR_NONE;
}

/* GPIB, VXI and the interface queries: no session is on such an interface. */
int icmd(int id, int cmd, void *data) { return fail(ERR_BADID); }
int igetintftype(int id, int *pdata) { return fail(ERR_BADID); }
int igetsesstype(int id, int *pdata) { return fail(ERR_BADID); }
int igpibbusstatus(int id, int request, int *result) { return fail(ERR_BADID); }
int igpibatnctl(int id, int atnval) { return fail(ERR_BADID); }
int igpibsendcmd(int id, const char *buf, int length) { return fail(ERR_BADID); }
int ivxirminfo(int id, int laddr, void *info) { return fail(ERR_BADID); }
int ivxiwaitnormop(int id) { return fail(ERR_BADID); }

/* Re-reads the interface configuration: there is none to read. */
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
    case ERR_NOINTF: return "Interface is not active";
    case ERR_LOCKED: return "Locked by another user";
    case ERR_TIMEOUT: return "Timeout occurred";
    case ERR_NOTFOUND: return "Not found";
    default: return "Unknown error";
    }
}
