/* Stand-in for the native VISA library (visa32): resources from VISA_SIM_RESOURCES, message I/O over TCP to 127.0.0.1, simulated memory and backplanes. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdarg.h>
#include <stdint.h>
#include <ctype.h>
#include <errno.h>
#include <time.h>
#include <poll.h>
#include <unistd.h>
#include <pthread.h>
#include <dlfcn.h>
#include <libgen.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <arpa/inet.h>

/* VISA C types (VPP-4.3.2, 64-bit Linux) */
typedef uint8_t ViUInt8;
typedef int16_t ViInt16;
typedef uint16_t ViUInt16;
typedef int32_t ViInt32;
typedef uint32_t ViUInt32;
typedef uint64_t ViUInt64;
typedef ViInt32 ViStatus;
typedef ViUInt32 ViObject, ViSession, ViFindList, ViEvent, ViJobId, ViAttr, ViEventType, ViAccessMode;
typedef ViUInt16 ViBoolean;
typedef ViUInt16 ViEventFilter;
typedef char ViChar;
typedef const char *ViConstRsrc;
typedef const char *ViConstString;
typedef const char *ViConstKeyId;
typedef unsigned char *ViBuf;
typedef void *ViAddr;
typedef uintptr_t ViAttrState;
typedef uintptr_t ViBusSize;
typedef ViUInt64 ViBusAddress64;
typedef ViStatus (*ViHndlr)(ViSession vi, ViEventType eventType, ViEvent context, ViAddr userHandle);

#define EXPORT __attribute__((visibility("default")))

/* Completion and error codes */
#define VI_SUCCESS                 0
#define VI_SUCCESS_EVENT_DIS       0x3FFF0003
#define VI_SUCCESS_TERM_CHAR       0x3FFF0005
#define VI_SUCCESS_MAX_CNT         0x3FFF0006
#define VI_SUCCESS_TRIG_MAPPED     0x3FFF007E
#define VI_SUCCESS_SYNC            0x3FFF009B
#define VI_WARN_NULL_OBJECT        0x3FFF0082
#define VI_WARN_UNKNOWN_STATUS     0x3FFF0085
#define VI_ERROR_SYSTEM_ERROR      ((ViStatus)0xBFFF0000)
#define VI_ERROR_INV_OBJECT        ((ViStatus)0xBFFF000E)
#define VI_ERROR_RSRC_LOCKED       ((ViStatus)0xBFFF000F)
#define VI_ERROR_INV_EXPR          ((ViStatus)0xBFFF0010)
#define VI_ERROR_RSRC_NFOUND       ((ViStatus)0xBFFF0011)
#define VI_ERROR_INV_RSRC_NAME     ((ViStatus)0xBFFF0012)
#define VI_ERROR_INV_ACC_MODE      ((ViStatus)0xBFFF0013)
#define VI_ERROR_TMO               ((ViStatus)0xBFFF0015)
#define VI_ERROR_INV_JOB_ID        ((ViStatus)0xBFFF001C)
#define VI_ERROR_NSUP_ATTR         ((ViStatus)0xBFFF001D)
#define VI_ERROR_NSUP_ATTR_STATE   ((ViStatus)0xBFFF001E)
#define VI_ERROR_INV_LOCK_TYPE     ((ViStatus)0xBFFF0020)
#define VI_ERROR_HNDLR_NINSTALLED  ((ViStatus)0xBFFF0028)
#define VI_ERROR_INV_HNDLR_REF     ((ViStatus)0xBFFF0029)
#define VI_ERROR_ABORT             ((ViStatus)0xBFFF0030)
#define VI_ERROR_ALLOC             ((ViStatus)0xBFFF003C)
#define VI_ERROR_IO                ((ViStatus)0xBFFF003E)
#define VI_ERROR_LINE_IN_USE       ((ViStatus)0xBFFF0042)
#define VI_ERROR_LINE_NRESERVED    ((ViStatus)0xBFFF0043)
#define VI_ERROR_INV_SPACE         ((ViStatus)0xBFFF004E)
#define VI_ERROR_INV_OFFSET        ((ViStatus)0xBFFF0051)
#define VI_ERROR_INV_WIDTH         ((ViStatus)0xBFFF0052)
#define VI_ERROR_WINDOW_NMAPPED    ((ViStatus)0xBFFF0057)
#define VI_ERROR_NLISTENERS        ((ViStatus)0xBFFF005F)
#define VI_ERROR_NSUP_OPER         ((ViStatus)0xBFFF0067)
#define VI_ERROR_TRIG_NMAPPED      ((ViStatus)0xBFFF006E)
#define VI_ERROR_INV_PARAMETER     ((ViStatus)0xBFFF0078)
#define VI_ERROR_INV_PROT          ((ViStatus)0xBFFF0079)
#define VI_ERROR_WINDOW_MAPPED     ((ViStatus)0xBFFF0080)
#define VI_ERROR_INV_MODE          ((ViStatus)0xBFFF0091)
#define VI_ERROR_SESN_NLOCKED      ((ViStatus)0xBFFF009C)
#define VI_ERROR_INV_LINE          ((ViStatus)0xBFFF00A0)
#define VI_ERROR_NSUP_MECH         ((ViStatus)0xBFFF00A4)
#define VI_ERROR_CONN_LOST         ((ViStatus)0xBFFF00A6)

/* Attributes */
#define VI_ATTR_SEND_END_EN        0x3FFF0016
#define VI_ATTR_TERMCHAR           0x3FFF0018
#define VI_ATTR_TMO_VALUE          0x3FFF001A
#define VI_ATTR_DMA_ALLOW_EN       0x3FFF001E
#define VI_ATTR_TERMCHAR_EN        0x3FFF0038
#define VI_ATTR_SRC_INCREMENT      0x3FFF0040
#define VI_ATTR_DEST_INCREMENT     0x3FFF0041
#define VI_ATTR_MAINFRAME_LA       0x3FFF0070
#define VI_ATTR_MANF_NAME          0xBFFF0072
#define VI_ATTR_MODEL_NAME         0xBFFF0077
#define VI_ATTR_VXI_VME_INTR_STATUS 0x3FFF008B
#define VI_ATTR_VXI_TRIG_STATUS    0x3FFF008D
#define VI_ATTR_VXI_VME_SYSFAIL_STATE 0x3FFF0094
#define VI_ATTR_VXI_LA             0x3FFF00D5
#define VI_ATTR_TRIG_ID            0x3FFF0177
#define VI_ATTR_VXI_TRIG_SUPPORT   0x3FFF0194
#define VI_ATTR_PXI_CHASSIS        0x3FFF0206
#define VI_ATTR_PXI_TRIG_BUS       0x3FFF020A
#define VI_ATTR_PXI_SRC_TRIG_BUS   0x3FFF020D
#define VI_ATTR_PXI_DEST_TRIG_BUS  0x3FFF020E
#define VI_ATTR_JOB_ID             0x3FFF4006
#define VI_ATTR_RECV_TRIG_ID       0x3FFF4012
#define VI_ATTR_INTR_STATUS_ID     0x3FFF4023
#define VI_ATTR_STATUS             0x3FFF4025
#define VI_ATTR_RET_COUNT          0x3FFF4026
#define VI_ATTR_RET_COUNT_64       0x3FFF4028
#define VI_ATTR_RECV_INTR_LEVEL    0x3FFF4041
/* Resource manager attributes of this implementation */
#define RM_ATTR_FIND_EXPORTED_ONLY 0x0FFF0021
#define RM_ATTR_RETURN_ALL         0x0FFF0062
#define RM_ATTR_FRAMEWORK_PATH     0x0FFF003B
#define RM_ATTR_IOLIBS_PATH        0x0FFF003C
#define RM_ATTR_IOLIBS_REGKEY      0x0FFF003D

/* Events, mechanisms, lines and protocols */
#define VI_EVENT_IO_COMPLETION     0x3FFF2009
#define VI_EVENT_TRIG              0xBFFF200A
#define VI_EVENT_VXI_VME_SYSFAIL   0x3FFF201D
#define VI_EVENT_VXI_VME_SYSRESET  0x3FFF201E
#define VI_EVENT_VXI_VME_INTR      0xBFFF2021
#define VI_ALL_ENABLED_EVENTS      0x3FFF7FFF
#define VI_HNDLR                   2
#define VI_EXCLUSIVE_LOCK          1
#define VI_SHARED_LOCK             2
#define VI_TMO_INFINITE            0xFFFFFFFFUL
#define VI_TRIG_ALL                (-2)
#define VI_TRIG_SW                 (-1)
#define VI_TRIG_PROT_DEFAULT       0
#define VI_TRIG_PROT_ON            1
#define VI_TRIG_PROT_OFF           2
#define VI_TRIG_PROT_SYNC          5
#define VI_TRIG_PROT_RESERVE       6
#define VI_TRIG_PROT_UNRESERVE     7
#define VI_UTIL_ASSERT_SYSRESET    1
#define VI_UTIL_ASSERT_SYSFAIL     2
#define VI_UTIL_DEASSERT_SYSFAIL   3
#define VI_STATE_ASSERTED          1
#define VI_STATE_UNASSERTED        0
#define VI_INTF_GPIB 1
#define VI_INTF_VXI 2
#define VI_INTF_GPIB_VXI 3
#define VI_INTF_ASRL 4
#define VI_INTF_PXI 5
#define VI_INTF_TCPIP 6
#define VI_INTF_USB 7

/* ---- Objects: resource managers, sessions, find lists and event contexts ---- */

#define MAXOBJ 256
#define MAXATTR 28
#define MAXHND 8
#define MEMSZ 65536
enum { K_FREE, K_RM, K_SESN, K_FIND, K_EVENT };

typedef struct { ViAttr id; ViAttrState num; char *str; } attr_t;
typedef struct { ViEventType type; ViHndlr fn; ViAddr user; } hndlr_t;
typedef struct {
    int kind;
    char name[256], cls[16];
    ViUInt16 intf, num;
    int fd, port, mapped, lock;
    attr_t attr[MAXATTR];
    int nattr;
    hndlr_t h[MAXHND];
    ViEventType enabled[MAXHND];
    char **found;
    int nfound, next;
} obj_t;

static obj_t g_obj[MAXOBJ];
static pthread_mutex_t g_mx = PTHREAD_MUTEX_INITIALIZER;
#define LOCK pthread_mutex_lock(&g_mx)
#define UNLOCK pthread_mutex_unlock(&g_mx)

static obj_t *get(ViObject vi, int kind)
{
    if (vi < 1 || vi > MAXOBJ) return NULL;
    obj_t *o = &g_obj[vi - 1];
    return (o->kind != K_FREE && (kind == 0 || o->kind == kind)) ? o : NULL;
}

static ViObject new_obj(int kind)
{
    for (int i = 0; i < MAXOBJ; i++)
        if (g_obj[i].kind == K_FREE) {
            memset(&g_obj[i], 0, sizeof g_obj[i]);
            g_obj[i].kind = kind;
            g_obj[i].fd = -1;
            return i + 1;
        }
    return 0;
}

static void free_obj(obj_t *o)
{
    for (int i = 0; i < o->nattr; i++) free(o->attr[i].str);
    for (int i = 0; i < o->nfound; i++) free(o->found[i]);
    free(o->found);
    if (o->fd >= 0) close(o->fd);
    memset(o, 0, sizeof *o);
}

static attr_t *find_attr(obj_t *o, ViAttr id)
{
    for (int i = 0; i < o->nattr; i++) if (o->attr[i].id == id) return &o->attr[i];
    return NULL;
}

static attr_t *add_attr(obj_t *o, ViAttr id)
{
    attr_t *a = find_attr(o, id);
    if (!a && o->nattr < MAXATTR) { a = &o->attr[o->nattr++]; a->id = id; }
    return a;
}

static void set_num(obj_t *o, ViAttr id, ViAttrState v) { attr_t *a = add_attr(o, id); if (a) a->num = v; }
static void set_str(obj_t *o, ViAttr id, const char *s) { attr_t *a = add_attr(o, id); if (a) { free(a->str); a->str = strdup(s); } }
static ViAttrState num(obj_t *o, ViAttr id) { attr_t *a = find_attr(o, id); return a ? a->num : 0; }

/* Width in bytes of a numeric attribute as the VISA C API types it. */
static int attr_size(ViAttr id)
{
    switch (id) {
    case VI_ATTR_TERMCHAR:
        return 1;
    case VI_ATTR_SEND_END_EN: case VI_ATTR_TERMCHAR_EN: case VI_ATTR_DMA_ALLOW_EN:
    case RM_ATTR_FIND_EXPORTED_ONLY: case RM_ATTR_RETURN_ALL:
    case VI_ATTR_TRIG_ID:
    case VI_ATTR_MAINFRAME_LA: case VI_ATTR_VXI_LA: case VI_ATTR_VXI_VME_INTR_STATUS: case VI_ATTR_VXI_VME_SYSFAIL_STATE:
    case VI_ATTR_PXI_CHASSIS: case VI_ATTR_PXI_TRIG_BUS: case VI_ATTR_PXI_SRC_TRIG_BUS: case VI_ATTR_PXI_DEST_TRIG_BUS:
    case VI_ATTR_RECV_TRIG_ID: case VI_ATTR_RECV_INTR_LEVEL:
        return 2;
    case VI_ATTR_RET_COUNT_64:
        return 8;
    default:
        return 4;
    }
}

/* ---- Shared device state ---- */

typedef struct { char name[256]; int port; } rsrc_t;
static rsrc_t g_rsrc[64];
static int g_nrsrc;
static ViUInt8 *g_mem[8][17];                 /* simulated memory per interface type and address space */
typedef struct { int bp; ViInt16 sbus, sline, dbus, dline; } map_t;
static map_t g_map[64];
static int g_nmap;
typedef struct { int bp; ViInt16 bus, line; ViSession owner; } resv_t;
static resv_t g_resv[64];
static int g_nresv;
static ViUInt32 g_trig_status;                /* VXI TTL/ECL lines held asserted */
static ViInt16 g_sysfail = VI_STATE_UNASSERTED;

/* ---- Resource names ---- */

static const struct { const char *p; ViUInt16 t; } g_intf[] = {
    {"GPIB-VXI", VI_INTF_GPIB_VXI}, {"GPIB", VI_INTF_GPIB}, {"VXI", VI_INTF_VXI}, {"ASRL", VI_INTF_ASRL},
    {"PXI", VI_INTF_PXI}, {"TCPIP", VI_INTF_TCPIP}, {"USB", VI_INTF_USB}};
static const char *g_classes[] = {"INSTR", "INTFC", "MEMACC", "BACKPLANE", "SOCKET"};

static int digits(const char *s)
{
    if (!*s) return 0;
    for (; *s; s++) if (!isdigit((unsigned char)*s)) return 0;
    return 1;
}

/* Splits "INTFn::a::b::CLASS", checks it against the grammar of its class and builds the expanded name. */
static ViStatus parse(const char *in, ViUInt16 *type, ViUInt16 *nr, char *cls, char *exp, int *port)
{
    char buf[256], *tok[8];
    int n = 0, i, mid;
    if (!in || strlen(in) >= sizeof buf) return VI_ERROR_INV_RSRC_NAME;
    strcpy(buf, in);
    for (char *p = buf; n < 8;) {
        tok[n++] = p;
        char *q = strstr(p, "::");
        if (!q) break;
        *q = 0;
        p = q + 2;
    }
    if (strstr(tok[n - 1], "::")) return VI_ERROR_INV_RSRC_NAME;
    for (i = 0; i < 7 && strncasecmp(tok[0], g_intf[i].p, strlen(g_intf[i].p)); i++);
    if (i == 7) return VI_ERROR_INV_RSRC_NAME;
    const char *d = tok[0] + strlen(g_intf[i].p);
    if (*d && !digits(d)) return VI_ERROR_INV_RSRC_NAME;
    ViUInt16 t = g_intf[i].t;
    strcpy(cls, "INSTR");
    mid = n - 1;
    for (int c = 0; c < 5; c++)
        if (n > 1 && !strcasecmp(tok[n - 1], g_classes[c])) { strcpy(cls, g_classes[c]); mid = n - 2; }
    for (int k = 1; k <= mid; k++) if (!*tok[k]) return VI_ERROR_INV_RSRC_NAME;
    int ok;
    if (!strcmp(cls, "INSTR"))
        ok = (t == VI_INTF_GPIB || t == VI_INTF_GPIB_VXI) ? (mid >= 1 && mid <= 2 && digits(tok[1]) && atoi(tok[1]) <= 30 && (mid < 2 || digits(tok[2])))
           : t == VI_INTF_VXI ? (mid == 1 && digits(tok[1]))
           : t == VI_INTF_ASRL ? mid == 0
           : t == VI_INTF_PXI ? (mid >= 1 && mid <= 2)
           : t == VI_INTF_TCPIP ? (mid >= 1 && mid <= 2)
           : (mid >= 3 && mid <= 4);
    else if (!strcmp(cls, "SOCKET"))
        ok = t == VI_INTF_TCPIP && mid == 2 && digits(tok[2]);
    else if (!strcmp(cls, "INTFC"))
        ok = (t == VI_INTF_GPIB || t == VI_INTF_GPIB_VXI) && mid == 0;
    else if (!strcmp(cls, "MEMACC"))
        ok = (t == VI_INTF_VXI || t == VI_INTF_GPIB_VXI || t == VI_INTF_PXI) && mid == 0;
    else
        ok = (t == VI_INTF_VXI || t == VI_INTF_GPIB_VXI || t == VI_INTF_PXI) && mid <= 1 && (mid == 0 || digits(tok[1]));
    if (!ok) return VI_ERROR_INV_RSRC_NAME;
    *type = t;
    *nr = (ViUInt16)atoi(d);
    if (exp) {
        sprintf(exp, "%s%u", g_intf[i].p, *nr);
        for (int k = 1; k <= mid; k++) { strcat(exp, "::"); strcat(exp, tok[k]); }
        if (t == VI_INTF_TCPIP && mid == 1 && !strcmp(cls, "INSTR")) strcat(exp, "::inst0");
        strcat(exp, "::");
        strcat(exp, cls);
    }
    if (port) *port = !strcmp(cls, "SOCKET") ? atoi(tok[2]) : 0;
    return VI_SUCCESS;
}

/* The setting VISA_SIM_RESOURCES lists the resources, separated by ';' or new lines.
   "NAME=PORT" routes the message I/O of NAME to 127.0.0.1:PORT; a SOCKET resource uses the port of its name. */
static void load_resources(void)
{
    const char *env = getenv("VISA_SIM_RESOURCES");
    g_nrsrc = 0;
    if (!env) return;
    char *copy = strdup(env), *save = NULL;
    for (char *tok = strtok_r(copy, ";\n", &save); tok && g_nrsrc < 64; tok = strtok_r(NULL, ";\n", &save)) {
        while (isspace((unsigned char)*tok)) tok++;
        char *eq = strchr(tok, '='), cls[16];
        int port = 0;
        ViUInt16 t, n;
        if (eq) { *eq = 0; port = atoi(eq + 1); }
        for (char *e = tok + strlen(tok); e > tok && isspace((unsigned char)e[-1]); ) *--e = 0;
        if (parse(tok, &t, &n, cls, g_rsrc[g_nrsrc].name, eq ? NULL : &port) == VI_SUCCESS)
            g_rsrc[g_nrsrc++].port = port;
    }
    free(copy);
}

/* ---- VISA regular expressions of viFindRsrc: ?, [list], [^list], a*, a+ ---- */

static int atom_len(const char *re)
{
    if (*re != '[') return 1;
    const char *e = strchr(re + 1, ']');
    return e ? (int)(e - re) + 1 : -1;
}

static int atom_match(const char *re, int len, char c)
{
    int up = toupper((unsigned char)c);
    if (len == 1) return *re == '?' || toupper((unsigned char)*re) == up;
    int neg = re[1] == '^', hit = 0;
    const char *p = re + 1 + neg, *end = re + len - 1;
    for (; p < end; p++) {
        if (p + 2 < end && p[1] == '-') {
            if (up >= toupper((unsigned char)p[0]) && up <= toupper((unsigned char)p[2])) hit = 1;
            p += 2;
        } else if (toupper((unsigned char)*p) == up) hit = 1;
    }
    return hit != neg;
}

static int match(const char *re, const char *s)
{
    if (!*re) return !*s;
    int len = atom_len(re);
    if (len < 0) return 0;
    char q = re[len];
    if (q == '*' || q == '+') {
        const char *t = s;
        if (q == '+') {
            if (!*t || !atom_match(re, len, *t)) return 0;
            t++;
        }
        for (;;) {
            if (match(re + len + 1, t)) return 1;
            if (!*t || !atom_match(re, len, *t)) return 0;
            t++;
        }
    }
    return *s && atom_match(re, len, *s) && match(re + len, s + 1);
}

/* ---- Resource manager ---- */

EXPORT ViStatus viOpenDefaultRM(ViSession *vi)
{
    Dl_info info;
    char dir[512] = ".";
    if (dladdr((void *)viOpenDefaultRM, &info) && info.dli_fname) {
        snprintf(dir, sizeof dir, "%s", info.dli_fname);
        dirname(dir);
    }
    LOCK;
    load_resources();
    ViSession h = new_obj(K_RM);
    if (h) {
        obj_t *o = get(h, K_RM);
        set_num(o, RM_ATTR_FIND_EXPORTED_ONLY, 0);
        set_num(o, RM_ATTR_RETURN_ALL, 0);
        set_str(o, RM_ATTR_IOLIBS_PATH, dir);
        set_str(o, RM_ATTR_FRAMEWORK_PATH, dir);
        set_str(o, RM_ATTR_IOLIBS_REGKEY, "SOFTWARE\\VISA-StandIn");
    }
    UNLOCK;
    *vi = h;
    return h ? VI_SUCCESS : VI_ERROR_ALLOC;
}

EXPORT ViStatus viFindRsrc(ViSession rm, ViConstString expr, ViFindList *list, ViUInt32 *cnt, ViChar desc[])
{
    char re[256];
    if (cnt) *cnt = 0;
    if (list) *list = 0;
    if (!expr || strlen(expr) >= sizeof re) return VI_ERROR_INV_EXPR;
    strcpy(re, expr);
    char *brace = strchr(re, '{');          /* attribute expressions are not evaluated */
    if (brace) *brace = 0;
    for (const char *p = re; *p; p += atom_len(p) > 0 ? atom_len(p) : 1)
        if (atom_len(p) < 0 || ((*p == '*' || *p == '+') && p == re)) return VI_ERROR_INV_EXPR;
    LOCK;
    if (!get(rm, K_RM)) { UNLOCK; return VI_ERROR_INV_OBJECT; }
    ViFindList h = new_obj(K_FIND);
    obj_t *f = get(h, K_FIND);
    if (!f) { UNLOCK; return VI_ERROR_ALLOC; }
    f->found = calloc(g_nrsrc + 1, sizeof(char *));
    for (int i = 0; i < g_nrsrc; i++)
        if (match(re, g_rsrc[i].name)) f->found[f->nfound++] = strdup(g_rsrc[i].name);
    if (!f->nfound) { free_obj(f); UNLOCK; return VI_ERROR_RSRC_NFOUND; }
    if (desc) strcpy(desc, f->found[0]);
    f->next = 1;
    if (cnt) *cnt = f->nfound;
    if (list) *list = h; else free_obj(f);
    UNLOCK;
    return VI_SUCCESS;
}

EXPORT ViStatus viFindNext(ViFindList list, ViChar desc[])
{
    ViStatus st = VI_SUCCESS;
    LOCK;
    obj_t *f = get(list, K_FIND);
    if (!f) st = VI_ERROR_INV_OBJECT;
    else if (f->next >= f->nfound) st = VI_ERROR_RSRC_NFOUND;
    else strcpy(desc, f->found[f->next++]);
    UNLOCK;
    return st;
}

EXPORT ViStatus viParseRsrcEx(ViSession rm, ViConstRsrc name, ViUInt16 *intfType, ViUInt16 *intfNum,
                              ViChar rsrcClass[], ViChar expandedName[], ViChar aliasIfExists[])
{
    char cls[16], exp[256];
    ViUInt16 t = 0, n = 0;
    LOCK;
    obj_t *o = get(rm, 0);
    UNLOCK;
    if (!o) return VI_ERROR_INV_OBJECT;
    ViStatus st = parse(name, &t, &n, cls, exp, NULL);
    if (st != VI_SUCCESS) return st;
    if (intfType) *intfType = t;
    if (intfNum) *intfNum = n;
    if (rsrcClass) strcpy(rsrcClass, cls);
    if (expandedName) strcpy(expandedName, exp);
    if (aliasIfExists) aliasIfExists[0] = 0;
    return VI_SUCCESS;
}

/* ---- Sessions ---- */

static int locked_by_other(obj_t *o, int type)
{
    for (int i = 0; i < MAXOBJ; i++)
        if (&g_obj[i] != o && g_obj[i].kind == K_SESN && g_obj[i].lock && !strcasecmp(g_obj[i].name, o->name)
            && (type == VI_EXCLUSIVE_LOCK || g_obj[i].lock == VI_EXCLUSIVE_LOCK))
            return 1;
    return 0;
}

static void seed(obj_t *o)
{
    int msg = !strcmp(o->cls, "SOCKET") || (!strcmp(o->cls, "INSTR") && o->intf != VI_INTF_PXI);
    int reg = !strcmp(o->cls, "MEMACC") || (!strcmp(o->cls, "INSTR") && (o->intf == VI_INTF_VXI || o->intf == VI_INTF_PXI));
    set_num(o, VI_ATTR_TMO_VALUE, 2000);
    set_num(o, VI_ATTR_TRIG_ID, (ViUInt16)VI_TRIG_SW);
    set_str(o, VI_ATTR_MANF_NAME, "VISA stand-in");
    set_str(o, VI_ATTR_MODEL_NAME, o->cls);
    if (msg) {
        set_num(o, VI_ATTR_TERMCHAR, '\n');
        set_num(o, VI_ATTR_TERMCHAR_EN, 0);
        set_num(o, VI_ATTR_SEND_END_EN, 1);
    }
    if (reg) {
        set_num(o, VI_ATTR_DMA_ALLOW_EN, 0);
        set_num(o, VI_ATTR_SRC_INCREMENT, 1);
        set_num(o, VI_ATTR_DEST_INCREMENT, 1);
        set_num(o, VI_ATTR_VXI_LA, 0);
    }
    if (!strcmp(o->cls, "BACKPLANE")) {
        const char *c = strstr(o->name, "::");
        set_num(o, VI_ATTR_PXI_CHASSIS, c && isdigit((unsigned char)c[2]) ? atoi(c + 2) : 1);
        set_num(o, VI_ATTR_PXI_TRIG_BUS, (ViUInt16)-1);
        set_num(o, VI_ATTR_PXI_SRC_TRIG_BUS, (ViUInt16)-1);
        set_num(o, VI_ATTR_PXI_DEST_TRIG_BUS, (ViUInt16)-1);
        set_num(o, VI_ATTR_MAINFRAME_LA, 0);
        set_num(o, VI_ATTR_VXI_TRIG_STATUS, 0);
        set_num(o, VI_ATTR_VXI_TRIG_SUPPORT, 0x3FF);
        set_num(o, VI_ATTR_VXI_VME_INTR_STATUS, 0);
        set_num(o, VI_ATTR_VXI_VME_SYSFAIL_STATE, 0);
    }
}

EXPORT ViStatus viOpen(ViSession rm, ViConstRsrc name, ViAccessMode mode, ViUInt32 timeout, ViSession *vi)
{
    char cls[16], exp[256];
    ViUInt16 t, n;
    int i;
    *vi = 0;
    LOCK;
    if (!get(rm, K_RM)) { UNLOCK; return VI_ERROR_INV_OBJECT; }
    ViStatus st = parse(name, &t, &n, cls, exp, NULL);
    if (st != VI_SUCCESS) { UNLOCK; return st; }
    for (i = 0; i < g_nrsrc && strcasecmp(g_rsrc[i].name, exp); i++);
    if (i == g_nrsrc) { UNLOCK; return VI_ERROR_RSRC_NFOUND; }
    if (mode & ~7u) { UNLOCK; return VI_ERROR_INV_ACC_MODE; }
    ViSession h = new_obj(K_SESN);
    obj_t *o = get(h, K_SESN);
    if (!o) { UNLOCK; return VI_ERROR_ALLOC; }
    strcpy(o->name, g_rsrc[i].name);
    strcpy(o->cls, cls);
    o->intf = t;
    o->num = n;
    o->port = g_rsrc[i].port;
    seed(o);
    if ((mode & VI_EXCLUSIVE_LOCK) && locked_by_other(o, VI_EXCLUSIVE_LOCK)) { free_obj(o); UNLOCK; return VI_ERROR_RSRC_LOCKED; }
    if (mode & VI_EXCLUSIVE_LOCK) o->lock = VI_EXCLUSIVE_LOCK;
    if (o->port) {
        struct sockaddr_in a = {0};
        a.sin_family = AF_INET;
        a.sin_port = htons((uint16_t)o->port);
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);   /* devices are always simulated on this machine */
        int one = 1;
        o->fd = socket(AF_INET, SOCK_STREAM, 0);
        if (o->fd < 0 || connect(o->fd, (struct sockaddr *)&a, sizeof a) < 0) { free_obj(o); UNLOCK; return VI_ERROR_RSRC_NFOUND; }
        setsockopt(o->fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    }
    UNLOCK;
    (void)timeout;
    *vi = h;
    return VI_SUCCESS;
}

EXPORT ViStatus viClose(ViObject vi)
{
    if (vi == 0) return VI_WARN_NULL_OBJECT;
    LOCK;
    obj_t *o = get(vi, 0);
    if (!o) { UNLOCK; return VI_ERROR_INV_OBJECT; }
    for (int i = 0; i < g_nresv; i++)
        if (g_resv[i].owner == vi) g_resv[i--] = g_resv[--g_nresv];
    free_obj(o);
    UNLOCK;
    return VI_SUCCESS;
}

EXPORT ViStatus viGetAttribute(ViObject vi, ViAttr attr, void *out)
{
    ViStatus st = VI_SUCCESS;
    LOCK;
    obj_t *o = get(vi, 0);
    attr_t *a = o ? find_attr(o, attr) : NULL;
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (!a) st = VI_ERROR_NSUP_ATTR;
    else if (a->str) strcpy((char *)out, a->str);
    else {
        ViAttrState v = attr == VI_ATTR_VXI_TRIG_STATUS ? g_trig_status
                      : attr == VI_ATTR_VXI_VME_SYSFAIL_STATE ? (ViAttrState)(ViUInt16)g_sysfail : a->num;
        memcpy(out, &v, attr_size(attr));
    }
    UNLOCK;
    return st;
}

EXPORT ViStatus viSetAttribute(ViObject vi, ViAttr attr, ViAttrState value)
{
    ViStatus st = VI_SUCCESS;
    LOCK;
    obj_t *o = get(vi, 0);
    attr_t *a = o ? find_attr(o, attr) : NULL;
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (!a) st = VI_ERROR_NSUP_ATTR;
    else if (a->str) st = VI_ERROR_NSUP_ATTR_STATE;
    else a->num = attr_size(attr) == 8 ? value : value & ((1ULL << (8 * attr_size(attr))) - 1);
    UNLOCK;
    return st;
}

EXPORT ViStatus viStatusDesc(ViObject vi, ViStatus status, ViChar desc[])
{
    static const struct { ViStatus s; const char *d; } t[] = {
        {VI_SUCCESS, "VI_SUCCESS: Operation completed successfully."},
        {VI_SUCCESS_TERM_CHAR, "VI_SUCCESS_TERM_CHAR: The specified termination character was read."},
        {VI_SUCCESS_MAX_CNT, "VI_SUCCESS_MAX_CNT: The number of bytes read is equal to the input count."},
        {VI_SUCCESS_TRIG_MAPPED, "VI_SUCCESS_TRIG_MAPPED: The path from the source to the destination is already mapped."},
        {VI_SUCCESS_SYNC, "VI_SUCCESS_SYNC: The asynchronous operation completed synchronously."},
        {VI_ERROR_SYSTEM_ERROR, "VI_ERROR_SYSTEM_ERROR: Unknown system error."},
        {VI_ERROR_INV_OBJECT, "VI_ERROR_INV_OBJECT: The given session or object reference is invalid."},
        {VI_ERROR_RSRC_LOCKED, "VI_ERROR_RSRC_LOCKED: The resource is locked by another session."},
        {VI_ERROR_INV_EXPR, "VI_ERROR_INV_EXPR: Invalid expression specified for search."},
        {VI_ERROR_RSRC_NFOUND, "VI_ERROR_RSRC_NFOUND: Insufficient location information or resource not present in the system."},
        {VI_ERROR_INV_RSRC_NAME, "VI_ERROR_INV_RSRC_NAME: Invalid resource reference specified. Parsing error."},
        {VI_ERROR_INV_ACC_MODE, "VI_ERROR_INV_ACC_MODE: Invalid access mode."},
        {VI_ERROR_TMO, "VI_ERROR_TMO: Timeout expired before operation completed."},
        {VI_ERROR_INV_JOB_ID, "VI_ERROR_INV_JOB_ID: The job identifier is invalid."},
        {VI_ERROR_NSUP_ATTR, "VI_ERROR_NSUP_ATTR: The attribute is not supported by the referenced object."},
        {VI_ERROR_NSUP_ATTR_STATE, "VI_ERROR_NSUP_ATTR_STATE: The attribute state is not supported."},
        {VI_ERROR_INV_LOCK_TYPE, "VI_ERROR_INV_LOCK_TYPE: The lock type is invalid."},
        {VI_ERROR_HNDLR_NINSTALLED, "VI_ERROR_HNDLR_NINSTALLED: No handler is installed for the event."},
        {VI_ERROR_INV_HNDLR_REF, "VI_ERROR_INV_HNDLR_REF: The handler reference is invalid."},
        {VI_ERROR_ABORT, "VI_ERROR_ABORT: The operation was aborted."},
        {VI_ERROR_ALLOC, "VI_ERROR_ALLOC: Insufficient system resources."},
        {VI_ERROR_IO, "VI_ERROR_IO: An unknown I/O error occurred."},
        {VI_ERROR_LINE_IN_USE, "VI_ERROR_LINE_IN_USE: The trigger line is in use by another session."},
        {VI_ERROR_LINE_NRESERVED, "VI_ERROR_LINE_NRESERVED: The trigger line is not reserved by this session."},
        {VI_ERROR_INV_SPACE, "VI_ERROR_INV_SPACE: Invalid address space specified."},
        {VI_ERROR_INV_OFFSET, "VI_ERROR_INV_OFFSET: Invalid offset specified."},
        {VI_ERROR_INV_WIDTH, "VI_ERROR_INV_WIDTH: Invalid data width specified."},
        {VI_ERROR_WINDOW_NMAPPED, "VI_ERROR_WINDOW_NMAPPED: The window is not mapped."},
        {VI_ERROR_NLISTENERS, "VI_ERROR_NLISTENERS: No listeners condition is detected."},
        {VI_ERROR_NSUP_OPER, "VI_ERROR_NSUP_OPER: The operation is not supported by the resource."},
        {VI_ERROR_TRIG_NMAPPED, "VI_ERROR_TRIG_NMAPPED: The path from the source to the destination is not mapped."},
        {VI_ERROR_INV_PARAMETER, "VI_ERROR_INV_PARAMETER: The value of a parameter is invalid."},
        {VI_ERROR_INV_PROT, "VI_ERROR_INV_PROT: The protocol specified is invalid."},
        {VI_ERROR_WINDOW_MAPPED, "VI_ERROR_WINDOW_MAPPED: A window is already mapped for this session."},
        {VI_ERROR_INV_MODE, "VI_ERROR_INV_MODE: The mode specified is invalid."},
        {VI_ERROR_SESN_NLOCKED, "VI_ERROR_SESN_NLOCKED: The session does not hold a lock on the resource."},
        {VI_ERROR_INV_LINE, "VI_ERROR_INV_LINE: The line specified is invalid."},
        {VI_ERROR_NSUP_MECH, "VI_ERROR_NSUP_MECH: The event mechanism is not supported."},
        {VI_ERROR_CONN_LOST, "VI_ERROR_CONN_LOST: The connection for the session has been lost."},
    };
    (void)vi;
    for (size_t i = 0; i < sizeof t / sizeof t[0]; i++)
        if (t[i].s == status) { strcpy(desc, t[i].d); return VI_SUCCESS; }
    sprintf(desc, "Unknown status 0x%08X.", (unsigned)status);
    return VI_WARN_UNKNOWN_STATUS;
}

/* ---- Message I/O: a TCP connection to 127.0.0.1; a new line ends a message ---- */

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static ViStatus io_session(ViSession vi, int *fd)
{
    obj_t *o = get(vi, K_SESN);
    if (!o) return VI_ERROR_INV_OBJECT;
    *fd = o->fd;
    if (o->fd >= 0) return VI_SUCCESS;
    return (!strcmp(o->cls, "INSTR") || !strcmp(o->cls, "SOCKET")) ? VI_ERROR_NLISTENERS : VI_ERROR_NSUP_OPER;
}

static ViStatus do_read(ViSession vi, ViBuf buf, ViUInt32 cnt, ViUInt32 *ret, volatile int *abort)
{
    int fd;
    ViUInt32 n = 0;
    LOCK;
    ViStatus st = io_session(vi, &fd);
    obj_t *o = get(vi, K_SESN);
    ViUInt32 tmo = o ? (ViUInt32)num(o, VI_ATTR_TMO_VALUE) : 0;
    int tc = o ? (int)num(o, VI_ATTR_TERMCHAR) : 0, tcen = o ? (int)num(o, VI_ATTR_TERMCHAR_EN) : 0;
    UNLOCK;
    long long deadline = now_ms() + tmo;
    while (st == VI_SUCCESS) {
        if (n == cnt) { st = VI_SUCCESS_MAX_CNT; break; }
        if (abort && *abort) { st = VI_ERROR_ABORT; break; }
        long long left = tmo == VI_TMO_INFINITE ? 50 : deadline - now_ms();
        struct pollfd p = {fd, POLLIN, 0};
        int r = poll(&p, 1, left < 0 ? 0 : left > 50 ? 50 : (int)left);
        if (r < 0 && errno != EINTR) { st = VI_ERROR_IO; break; }
        if (r <= 0) {
            if (tmo != VI_TMO_INFINITE && now_ms() >= deadline) st = VI_ERROR_TMO;
            continue;
        }
        unsigned char c;
        if (recv(fd, &c, 1, 0) != 1) { st = VI_ERROR_CONN_LOST; break; }
        buf[n++] = c;
        if (tcen && c == tc) { st = VI_SUCCESS_TERM_CHAR; break; }
        if (c == '\n') break;
    }
    if (ret) *ret = n;
    return st;
}

/* On an INSTR session with VI_ATTR_SEND_END_EN, the END of the message travels as a closing new line. */
static ViStatus do_write(ViSession vi, const unsigned char *buf, ViUInt32 cnt, ViUInt32 *ret)
{
    int fd;
    ViUInt32 n = 0;
    LOCK;
    ViStatus st = io_session(vi, &fd);
    obj_t *o = get(vi, K_SESN);
    int end = o && !strcmp(o->cls, "INSTR") && num(o, VI_ATTR_SEND_END_EN) && cnt && buf[cnt - 1] != '\n';
    UNLOCK;
    while (st == VI_SUCCESS && n < cnt) {
        ssize_t r = send(fd, buf + n, cnt - n, MSG_NOSIGNAL);
        if (r <= 0) st = VI_ERROR_CONN_LOST; else n += (ViUInt32)r;
    }
    if (st == VI_SUCCESS && end && send(fd, "\n", 1, MSG_NOSIGNAL) != 1) st = VI_ERROR_CONN_LOST;
    if (ret) *ret = n;
    return st;
}

EXPORT ViStatus viRead(ViSession vi, ViBuf buf, ViUInt32 cnt, ViUInt32 *retCount) { return do_read(vi, buf, cnt, retCount, NULL); }
EXPORT ViStatus viWrite(ViSession vi, ViBuf buf, ViUInt32 cnt, ViUInt32 *retCount) { return do_write(vi, buf, cnt, retCount); }

EXPORT ViStatus viPrintf(ViSession vi, ViConstString fmt, ...)
{
    char text[4096];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    return n < 0 ? VI_ERROR_INV_PARAMETER : do_write(vi, (unsigned char *)text, (ViUInt32)strlen(text), NULL);
}

EXPORT ViStatus viClear(ViSession vi)
{
    int fd;
    unsigned char junk[256];
    LOCK;
    ViStatus st = io_session(vi, &fd);
    UNLOCK;
    if (st == VI_ERROR_NLISTENERS) return VI_SUCCESS;
    while (st == VI_SUCCESS && recv(fd, junk, sizeof junk, MSG_DONTWAIT) > 0);
    return st;
}

/* The status byte is asked of the instrument over the message link, as "*STB?" (IEEE 488.2); its reply is a number. */
EXPORT ViStatus viReadSTB(ViSession vi, ViUInt16 *status)
{
    char reply[32], *end;
    ViUInt32 n = 0;
    ViStatus st = do_write(vi, (const unsigned char *)"*STB?\n", 6, NULL);
    if (st == VI_SUCCESS) st = do_read(vi, (ViBuf)reply, sizeof reply - 1, &n, NULL);
    if (st < VI_SUCCESS) return st;
    reply[n] = 0;
    unsigned long v = strtoul(reply, &end, 10);
    if (end == reply) return VI_ERROR_IO;
    *status = (ViUInt16)v;
    return VI_SUCCESS;
}

EXPORT ViStatus viGpibControlREN(ViSession vi, ViUInt16 mode)
{
    LOCK;
    obj_t *o = get(vi, K_SESN);
    ViStatus st = !o ? VI_ERROR_INV_OBJECT : (o->intf != VI_INTF_GPIB && o->intf != VI_INTF_GPIB_VXI) ? VI_ERROR_NSUP_OPER
                : mode > 6 ? VI_ERROR_INV_MODE : VI_SUCCESS;
    UNLOCK;
    return st;
}

EXPORT ViStatus viLock(ViSession vi, ViAccessMode lockType, ViUInt32 timeout, ViConstKeyId requestedKey, ViChar accessKey[])
{
    ViStatus st = VI_SUCCESS;
    long long deadline = now_ms() + timeout;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    /* waits up to the timeout for another session's lock to go */
    while (o && (lockType == VI_EXCLUSIVE_LOCK || lockType == VI_SHARED_LOCK) && locked_by_other(o, (int)lockType)
           && (timeout == VI_TMO_INFINITE || now_ms() < deadline)) {
        UNLOCK;
        usleep(10000);
        LOCK;
        o = get(vi, K_SESN);
    }
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (lockType != VI_EXCLUSIVE_LOCK && lockType != VI_SHARED_LOCK) st = VI_ERROR_INV_LOCK_TYPE;
    else if (locked_by_other(o, (int)lockType)) st = VI_ERROR_TMO;
    else {
        o->lock = (int)lockType;
        if (lockType == VI_SHARED_LOCK && accessKey) {
            if (requestedKey && *requestedKey) snprintf(accessKey, 256, "%s", requestedKey);
            else sprintf(accessKey, "key%u", vi);
        }
    }
    UNLOCK;
    return st;
}

EXPORT ViStatus viUnlock(ViSession vi)
{
    ViStatus st = VI_SUCCESS;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (!o->lock) st = VI_ERROR_SESN_NLOCKED;
    else o->lock = 0;
    UNLOCK;
    return st;
}

/* ---- Events ---- */

typedef struct { ViAttr id; ViAttrState v; } kv_t;

/* Calls the handlers of the enabled event type on session vi or, with rsrc set, on every session open on
   that resource, with one event context that holds the given attributes; the context closes afterwards. */
static void raise_event(ViSession vi, const char *rsrc, ViEventType type, const kv_t *kv, int n)
{
    struct { ViSession vi; ViHndlr fn; ViAddr user; } calls[64];
    int nc = 0;
    LOCK;
    for (int i = 0; i < MAXOBJ; i++) {
        obj_t *o = &g_obj[i];
        if (o->kind != K_SESN || (rsrc ? strcasecmp(o->name, rsrc) != 0 : (ViSession)(i + 1) != vi)) continue;
        int en = 0;
        for (int k = 0; k < MAXHND; k++) if (o->enabled[k] == type) en = 1;
        for (int k = 0; en && k < MAXHND && nc < 64; k++)
            if (o->h[k].fn && o->h[k].type == type) {
                calls[nc].vi = i + 1;
                calls[nc].fn = o->h[k].fn;
                calls[nc++].user = o->h[k].user;
            }
    }
    ViEvent ctx = nc ? new_obj(K_EVENT) : 0;
    if (ctx) {
        obj_t *e = get(ctx, K_EVENT);
        for (int i = 0; i < n; i++) set_num(e, kv[i].id, kv[i].v);
    }
    UNLOCK;
    for (int i = 0; ctx && i < nc; i++) calls[i].fn(calls[i].vi, type, ctx, calls[i].user);
    if (ctx) viClose(ctx);
}

EXPORT ViStatus viInstallHandler(ViSession vi, ViEventType type, ViHndlr handler, ViAddr userHandle)
{
    ViStatus st = VI_ERROR_ALLOC;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (!handler) st = VI_ERROR_INV_HNDLR_REF;
    else
        for (int k = 0; k < MAXHND; k++)
            if (!o->h[k].fn) {
                o->h[k].type = type;
                o->h[k].fn = handler;
                o->h[k].user = userHandle;
                st = VI_SUCCESS;
                break;
            }
    UNLOCK;
    return st;
}

EXPORT ViStatus viUninstallHandler(ViSession vi, ViEventType type, ViHndlr handler, ViAddr userHandle)
{
    ViStatus st = VI_ERROR_HNDLR_NINSTALLED;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else
        for (int k = 0; k < MAXHND; k++)
            if (o->h[k].fn == handler && o->h[k].type == type && o->h[k].user == userHandle) {
                memset(&o->h[k], 0, sizeof o->h[k]);
                st = VI_SUCCESS;
            }
    UNLOCK;
    return st;
}

EXPORT ViStatus viEnableEvent(ViSession vi, ViEventType type, ViUInt16 mechanism, ViEventFilter context)
{
    ViStatus st = VI_ERROR_ALLOC;
    (void)context;
    if (mechanism != VI_HNDLR) return VI_ERROR_NSUP_MECH;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else
        for (int k = 0; k < MAXHND; k++)
            if (o->enabled[k] == type || !o->enabled[k]) {
                o->enabled[k] = type;
                st = VI_SUCCESS;
                break;
            }
    UNLOCK;
    return st;
}

EXPORT ViStatus viDisableEvent(ViSession vi, ViEventType type, ViUInt16 mechanism)
{
    ViStatus st = VI_SUCCESS_EVENT_DIS;
    (void)mechanism;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else
        for (int k = 0; k < MAXHND; k++)
            if (o->enabled[k] && (o->enabled[k] == type || type == VI_ALL_ENABLED_EVENTS)) {
                o->enabled[k] = 0;
                st = VI_SUCCESS;
            }
    UNLOCK;
    return st;
}

/* ---- Asynchronous message I/O: a thread per job, completion posted as VI_EVENT_IO_COMPLETION ---- */

typedef struct { int used; ViSession vi; ViJobId id; ViBuf buf; ViUInt32 cnt; int write; volatile int abort; } job_t;
static job_t g_job[32];
static ViJobId g_next_job = 1;

static void *job_main(void *arg)
{
    job_t *j = arg;
    ViUInt32 ret = 0;
    ViStatus st = j->write ? do_write(j->vi, j->buf, j->cnt, &ret) : do_read(j->vi, j->buf, j->cnt, &ret, &j->abort);
    kv_t kv[] = {{VI_ATTR_JOB_ID, j->id}, {VI_ATTR_STATUS, (ViUInt32)st}, {VI_ATTR_RET_COUNT, ret}, {VI_ATTR_RET_COUNT_64, ret}};
    raise_event(j->vi, NULL, VI_EVENT_IO_COMPLETION, kv, 4);
    LOCK;
    j->used = 0;
    UNLOCK;
    return NULL;
}

static ViStatus start_job(ViSession vi, ViBuf buf, ViUInt32 cnt, int write, ViJobId *jobId)
{
    job_t *j = NULL;
    LOCK;
    if (!get(vi, K_SESN)) { UNLOCK; return VI_ERROR_INV_OBJECT; }
    for (int i = 0; i < 32 && !j; i++) if (!g_job[i].used) j = &g_job[i];
    if (!j) { UNLOCK; return VI_ERROR_ALLOC; }
    j->used = 1;
    j->vi = vi;
    j->id = g_next_job++;
    j->buf = buf;
    j->cnt = cnt;
    j->write = write;
    j->abort = 0;
    if (jobId) *jobId = j->id;
    UNLOCK;
    pthread_t t;
    pthread_attr_t a;
    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    int r = pthread_create(&t, &a, job_main, j);
    pthread_attr_destroy(&a);
    if (r) { LOCK; j->used = 0; UNLOCK; return VI_ERROR_ALLOC; }
    return VI_SUCCESS;
}

EXPORT ViStatus viReadAsync(ViSession vi, ViBuf buf, ViUInt32 cnt, ViJobId *jobId) { return start_job(vi, buf, cnt, 0, jobId); }
EXPORT ViStatus viWriteAsync(ViSession vi, ViBuf buf, ViUInt32 cnt, ViJobId *jobId) { return start_job(vi, buf, cnt, 1, jobId); }

EXPORT ViStatus viTerminate(ViObject vi, ViUInt16 degree, ViJobId jobId)
{
    ViStatus st = VI_ERROR_INV_JOB_ID;
    (void)degree;
    LOCK;
    for (int i = 0; i < 32; i++)
        if (g_job[i].used && g_job[i].vi == vi && g_job[i].id == jobId) { g_job[i].abort = 1; st = VI_SUCCESS; }
    UNLOCK;
    return st;
}

/* ---- Register I/O on simulated memory (64 KiB per interface type and address space) ---- */

static ViStatus mem_at(ViSession vi, ViUInt16 space, ViBusAddress64 off, ViBusAddress64 len, ViUInt8 **p)
{
    obj_t *o = get(vi, K_SESN);
    if (!o) return VI_ERROR_INV_OBJECT;
    if (strcmp(o->cls, "MEMACC") && !(strcmp(o->cls, "INSTR") == 0 && (o->intf == VI_INTF_VXI || o->intf == VI_INTF_PXI)))
        return VI_ERROR_NSUP_OPER;
    if (space < 1 || space > 16) return VI_ERROR_INV_SPACE;
    if (off > MEMSZ || len > MEMSZ - off) return VI_ERROR_INV_OFFSET;
    if (!g_mem[o->intf][space] && !(g_mem[o->intf][space] = calloc(MEMSZ, 1))) return VI_ERROR_ALLOC;
    *p = g_mem[o->intf][space] + off;
    return VI_SUCCESS;
}

static ViStatus move(ViSession vi, ViUInt16 space, ViBusAddress64 off, ViBusSize len, void *buf, int w, int in)
{
    ViUInt8 *p;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    ViInt32 inc = o ? (ViInt32)num(o, in ? VI_ATTR_SRC_INCREMENT : VI_ATTR_DEST_INCREMENT) : 1;
    ViStatus st = mem_at(vi, space, off, inc ? (ViBusAddress64)len * w : (ViBusAddress64)w, &p);
    for (ViBusSize i = 0; st == VI_SUCCESS && i < len; i++) {
        ViUInt8 *bus = p + (inc ? i * w : 0), *local = (ViUInt8 *)buf + i * w;
        memcpy(in ? local : bus, in ? bus : local, w);
    }
    UNLOCK;
    return st;
}

#define REGISTER_IO(W, T) \
EXPORT ViStatus viIn##W##Ex(ViSession vi, ViUInt16 space, ViBusAddress64 off, T *val) { return move(vi, space, off, 1, val, sizeof(T), 1); } \
EXPORT ViStatus viOut##W##Ex(ViSession vi, ViUInt16 space, ViBusAddress64 off, T val) { return move(vi, space, off, 1, &val, sizeof(T), 0); } \
EXPORT ViStatus viMoveIn##W##Ex(ViSession vi, ViUInt16 space, ViBusAddress64 off, ViBusSize len, T *buf) { return move(vi, space, off, len, buf, sizeof(T), 1); } \
EXPORT ViStatus viMoveOut##W##Ex(ViSession vi, ViUInt16 space, ViBusAddress64 off, ViBusSize len, T *buf) { return move(vi, space, off, len, buf, sizeof(T), 0); } \
EXPORT void viPeek##W(ViSession vi, ViAddr addr, T *val) { (void)vi; memcpy(val, addr, sizeof(T)); } \
EXPORT void viPoke##W(ViSession vi, ViAddr addr, T val) { (void)vi; memcpy(addr, &val, sizeof(T)); }
REGISTER_IO(8, ViUInt8)
REGISTER_IO(16, ViUInt16)
REGISTER_IO(32, ViUInt32)
REGISTER_IO(64, ViUInt64)

EXPORT ViStatus viMoveEx(ViSession vi, ViUInt16 srcSpace, ViBusAddress64 srcOffset, ViUInt16 srcWidth, ViUInt16 destSpace,
                         ViBusAddress64 destOffset, ViUInt16 destWidth, ViBusSize srcLength)
{
    ViUInt8 *s, *d;
    if (srcWidth != destWidth || (srcWidth != 1 && srcWidth != 2 && srcWidth != 4 && srcWidth != 8)) return VI_ERROR_INV_WIDTH;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    ViInt32 si = o ? (ViInt32)num(o, VI_ATTR_SRC_INCREMENT) : 1, di = o ? (ViInt32)num(o, VI_ATTR_DEST_INCREMENT) : 1;
    ViStatus st = mem_at(vi, srcSpace, srcOffset, si ? (ViBusAddress64)srcLength * srcWidth : srcWidth, &s);
    if (st == VI_SUCCESS) st = mem_at(vi, destSpace, destOffset, di ? (ViBusAddress64)srcLength * destWidth : destWidth, &d);
    for (ViBusSize i = 0; st == VI_SUCCESS && i < srcLength; i++)
        memmove(d + (di ? i * destWidth : 0), s + (si ? i * srcWidth : 0), srcWidth);
    UNLOCK;
    return st;
}

EXPORT ViStatus viMapAddressEx(ViSession vi, ViUInt16 space, ViBusAddress64 offset, ViBusSize size, ViBoolean access,
                               ViAddr suggested, ViAddr *address)
{
    ViUInt8 *p;
    (void)suggested;
    if (access) return VI_ERROR_INV_ACC_MODE;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    ViStatus st = o && o->mapped ? VI_ERROR_WINDOW_MAPPED : mem_at(vi, space, offset, size, &p);
    if (st == VI_SUCCESS) { o->mapped = 1; *address = p; }
    UNLOCK;
    return st;
}

EXPORT ViStatus viUnmapAddress(ViSession vi)
{
    ViStatus st = VI_SUCCESS;
    LOCK;
    obj_t *o = get(vi, K_SESN);
    if (!o) st = VI_ERROR_INV_OBJECT;
    else if (!o->mapped) st = VI_ERROR_WINDOW_NMAPPED;
    else o->mapped = 0;
    UNLOCK;
    return st;
}

/* ---- Backplanes: trigger maps, PXI reservations, VXI triggers and utility signals ---- */

static obj_t *backplane(ViSession vi, ViStatus *st)
{
    obj_t *o = get(vi, K_SESN);
    *st = !o ? VI_ERROR_INV_OBJECT : strcmp(o->cls, "BACKPLANE") ? VI_ERROR_NSUP_OPER : VI_SUCCESS;
    return *st == VI_SUCCESS ? o : NULL;
}

static int valid_line(ViInt16 line) { return (line >= 0 && line <= 29) || (line >= 32 && line <= 35); }
static int bp_key(obj_t *o) { return o->intf * 256 + o->num; }

EXPORT ViStatus viMapTrigger(ViSession vi, ViInt16 trigSrc, ViInt16 trigDest, ViUInt16 mode)
{
    ViStatus st;
    LOCK;
    obj_t *o = backplane(vi, &st);
    if (o && (!valid_line(trigSrc) || !valid_line(trigDest))) st = VI_ERROR_INV_LINE;
    else if (o && mode) st = VI_ERROR_INV_MODE;
    if (st == VI_SUCCESS) {
        map_t m = {bp_key(o), (ViInt16)num(o, VI_ATTR_PXI_SRC_TRIG_BUS), trigSrc, (ViInt16)num(o, VI_ATTR_PXI_DEST_TRIG_BUS), trigDest};
        for (int i = 0; i < g_nmap; i++)
            if (!memcmp(&g_map[i], &m, sizeof m)) st = VI_SUCCESS_TRIG_MAPPED;
        if (st == VI_SUCCESS && g_nmap == 64) st = VI_ERROR_ALLOC;
        else if (st == VI_SUCCESS) g_map[g_nmap++] = m;
    }
    UNLOCK;
    return st;
}

EXPORT ViStatus viUnmapTrigger(ViSession vi, ViInt16 trigSrc, ViInt16 trigDest)
{
    ViStatus st;
    int removed = 0;
    LOCK;
    obj_t *o = backplane(vi, &st);
    if (o) {
        ViInt16 sbus = (ViInt16)num(o, VI_ATTR_PXI_SRC_TRIG_BUS), dbus = (ViInt16)num(o, VI_ATTR_PXI_DEST_TRIG_BUS);
        for (int i = 0; i < g_nmap; i++) {
            map_t *m = &g_map[i];
            if (m->bp == bp_key(o) && m->sbus == sbus && m->sline == trigSrc && (trigDest == VI_TRIG_ALL || (m->dbus == dbus && m->dline == trigDest))) {
                g_map[i--] = g_map[--g_nmap];
                removed++;
            }
        }
        if (!removed) st = VI_ERROR_TRIG_NMAPPED;
    }
    UNLOCK;
    return st;
}

static ViSession reserved_by(int bp, ViInt16 bus, ViInt16 line)
{
    for (int i = 0; i < g_nresv; i++)
        if (g_resv[i].bp == bp && g_resv[i].bus == bus && g_resv[i].line == line) return g_resv[i].owner;
    return 0;
}

EXPORT ViStatus viPxiReserveTriggers(ViSession vi, ViInt16 cnt, ViInt16 *trigBuses, ViInt16 *trigLines, ViInt16 *failureIndex)
{
    ViStatus st;
    LOCK;
    obj_t *o = backplane(vi, &st);
    if (o && o->intf != VI_INTF_PXI) st = VI_ERROR_NSUP_OPER;
    for (ViInt16 i = 0; st == VI_SUCCESS && i < cnt; i++) {
        ViSession owner = reserved_by(bp_key(o), trigBuses[i], trigLines[i]);
        if (!valid_line(trigLines[i])) st = VI_ERROR_INV_LINE;
        else if (owner && owner != vi) st = VI_ERROR_LINE_IN_USE;
        if (st != VI_SUCCESS && failureIndex) *failureIndex = i;
    }
    for (ViInt16 i = 0; st == VI_SUCCESS && i < cnt && g_nresv < 64; i++)
        if (!reserved_by(bp_key(o), trigBuses[i], trigLines[i])) {
            resv_t r = {bp_key(o), trigBuses[i], trigLines[i], vi};
            g_resv[g_nresv++] = r;
        }
    UNLOCK;
    return st;
}

EXPORT ViStatus viAssertTrigger(ViSession vi, ViUInt16 protocol)
{
    ViStatus st;
    char name[256] = "";
    LOCK;
    obj_t *o = backplane(vi, &st);
    ViInt16 line = o ? (ViInt16)num(o, VI_ATTR_TRIG_ID) : 0;
    if (o) strcpy(name, o->name);
    if (o && !valid_line(line)) st = VI_ERROR_INV_LINE;
    else if (o && protocol != VI_TRIG_PROT_DEFAULT && protocol != VI_TRIG_PROT_ON && protocol != VI_TRIG_PROT_OFF
             && protocol != VI_TRIG_PROT_SYNC && protocol != VI_TRIG_PROT_RESERVE && protocol != VI_TRIG_PROT_UNRESERVE)
        st = VI_ERROR_INV_PROT;
    if (st == VI_SUCCESS && (protocol == VI_TRIG_PROT_RESERVE || protocol == VI_TRIG_PROT_UNRESERVE)) {
        ViInt16 bus = (ViInt16)num(o, VI_ATTR_PXI_TRIG_BUS);
        UNLOCK;
        if (protocol == VI_TRIG_PROT_RESERVE) return viPxiReserveTriggers(vi, 1, &bus, &line, NULL);
        LOCK;
        st = reserved_by(bp_key(o), bus, line) == vi ? VI_SUCCESS : VI_ERROR_LINE_NRESERVED;
        for (int i = 0; st == VI_SUCCESS && i < g_nresv; i++)
            if (g_resv[i].bp == bp_key(o) && g_resv[i].bus == bus && g_resv[i].line == line) g_resv[i--] = g_resv[--g_nresv];
        UNLOCK;
        return st;
    }
    if (st == VI_SUCCESS && line < 10 && protocol == VI_TRIG_PROT_ON) g_trig_status |= 1u << line;
    if (st == VI_SUCCESS && line < 10 && protocol == VI_TRIG_PROT_OFF) g_trig_status &= ~(1u << line);
    UNLOCK;
    if (st == VI_SUCCESS && protocol != VI_TRIG_PROT_OFF) {
        kv_t kv[] = {{VI_ATTR_RECV_TRIG_ID, (ViUInt16)line}};
        raise_event(0, name, VI_EVENT_TRIG, kv, 1);
    }
    return st;
}

EXPORT ViStatus viAssertUtilSignal(ViSession vi, ViUInt16 line)
{
    ViStatus st;
    char name[256] = "";
    LOCK;
    obj_t *o = backplane(vi, &st);
    if (o) strcpy(name, o->name);
    if (o && o->intf == VI_INTF_PXI) st = VI_ERROR_NSUP_OPER;
    else if (o && (line < VI_UTIL_ASSERT_SYSRESET || line > VI_UTIL_DEASSERT_SYSFAIL)) st = VI_ERROR_INV_LINE;
    if (st == VI_SUCCESS && line != VI_UTIL_ASSERT_SYSRESET) g_sysfail = line == VI_UTIL_ASSERT_SYSFAIL ? VI_STATE_ASSERTED : VI_STATE_UNASSERTED;
    UNLOCK;
    if (st == VI_SUCCESS && line != VI_UTIL_DEASSERT_SYSFAIL)
        raise_event(0, name, line == VI_UTIL_ASSERT_SYSRESET ? VI_EVENT_VXI_VME_SYSRESET : VI_EVENT_VXI_VME_SYSFAIL, NULL, 0);
    return st;
}

EXPORT ViStatus viAssertIntrSignal(ViSession vi, ViInt16 mode, ViUInt32 statusId)
{
    ViStatus st;
    char name[256] = "";
    LOCK;
    obj_t *o = backplane(vi, &st);
    if (o) strcpy(name, o->name);
    if (o && o->intf == VI_INTF_PXI) st = VI_ERROR_NSUP_OPER;
    else if (o && (mode < -1 || mode > 7)) st = VI_ERROR_INV_PARAMETER;
    UNLOCK;
    if (st == VI_SUCCESS) {
        kv_t kv[] = {{VI_ATTR_RECV_INTR_LEVEL, (ViUInt16)(mode > 0 ? mode : 1)}, {VI_ATTR_INTR_STATUS_ID, statusId}};
        raise_event(0, name, VI_EVENT_VXI_VME_INTR, kv, 2);
    }
    return st;
}
