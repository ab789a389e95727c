/* Stand-in for the SICL instrument I/O library (sicl32.dll): a machine with no GPIB, USB, VXI, serial or SICL-LAN interface. */
#include <string.h>

/* Error numbers, shared with the callers' constant holders (001 src/Discovery/VisaConstants.cs,
   src/TMFrameworkInstrumentIO/SiclConstants.cs). */
enum { ERR_NONE = 0, ERR_SYNTAX = 1, ERR_BADADDR = 3, ERR_BADID = 4, ERR_PARAM = 5, ERR_NOCONN = 6,
       ERR_NOINTF = 10, ERR_LOCKED = 11, ERR_TIMEOUT = 15, ERR_NOTFOUND = 20 };

static __thread int last_error;

static int fail(int error) { last_error = error; return error; }

/* An open needs an interface; none exists here, so every well-formed address fails to connect. */
int iopen(const char *addr)
{
    if (addr == NULL || addr[0] == '\0') { fail(ERR_SYNTAX); return 0; }
    fail(strncmp(addr, "lan", 3) == 0 ? ERR_NOCONN : ERR_NOINTF);
    return 0;
}

/* No session is ever open, so every call on a session id reports a bad id. */
int iclose(int id) { return fail(ERR_BADID); }
int itimeout(int id, int tval) { return fail(ERR_BADID); }
int ilock(int id) { return fail(ERR_BADID); }
int iunlock(int id) { return fail(ERR_BADID); }
int iread(int id, char *buf, int bufsize, int *reason, int *actualcnt)
{
    if (reason) *reason = 0;
    if (actualcnt) *actualcnt = 0;
    return fail(ERR_BADID);
}
int iwrite(int id, const char *buf, int datalen, int endi, int *actualcnt)
{
    if (actualcnt) *actualcnt = 0;
    return fail(ERR_BADID);
}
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
