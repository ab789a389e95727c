/* Stand-in for agModInst.dll, the PXI/PCIe module access layer: its modules are read from the file named by AGMODINST_MODULES (none when unset). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

/* The file holds one module per line (blank lines and lines starting with # are skipped):
     intf:bus:dev:func;manfId;modelCode;manfName;modelName;slotPath;slot;simulated[;bar:type:base:size]...
   Numbers are decimal or 0x-hex. A BAR that is not listed reports space type 0 (not implemented). */

enum { ERR_NONE = 0, ERR_BADID = 4, ERR_PARAM = 5, ERR_NOTFOUND = 20 };

#define ATTR_MANF_ID       0x3FFF00D9u
#define ATTR_MODEL_CODE    0x3FFF00DFu
#define ATTR_MANF_NAME     0xBFFF0072u
#define ATTR_MODEL_NAME    0xBFFF0077u
#define ATTR_PXI_SLOTPATH  0xBFFF0207u
#define ATTR_SLOT          0x3FFF00E8u
#define ATTR_PXI_SIMULATED 0x0FFF0059u

#define MAX_MODULES 256
#define NAME_LEN 1024   /* the callers pass 1024-character buffers for string attributes */

typedef struct {
    int intf, bus, dev, func;
    unsigned short manf_id, model_code, simulated;
    short slot;
    char manf_name[NAME_LEN], model_name[NAME_LEN], slot_path[NAME_LEN];
    short bar_type[6];
    uint64_t bar_base[6], bar_size[6];
} module_t;

static module_t modules[MAX_MODULES];
static int module_count;

/* Splits s at sep in place and returns the next field; *rest is NULL after the last one. */
static char *next_field(char **rest, char sep)
{
    char *field = *rest, *end;
    if (field == NULL) return "";
    end = strchr(field, sep);
    if (end) { *end = '\0'; *rest = end + 1; } else *rest = NULL;
    return field;
}

static unsigned long long num(const char *s) { return strtoull(s, NULL, 0); }

static void copy_name(char *dst, const char *src)
{
    strncpy(dst, src, NAME_LEN - 1);
    dst[NAME_LEN - 1] = '\0';
}

/* Reads the module file again, as a fresh scan of the chassis. */
static void load_modules(void)
{
    const char *path = getenv("AGMODINST_MODULES");
    char line[8192];
    FILE *f;
    module_count = 0;
    if (path == NULL || path[0] == '\0' || (f = fopen(path, "r")) == NULL) return;
    while (module_count < MAX_MODULES && fgets(line, sizeof line, f)) {
        char *rest = line, *loc;
        module_t *m = &modules[module_count];
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#') continue;
        memset(m, 0, sizeof *m);
        loc = next_field(&rest, ';');
        m->intf = (int)num(next_field(&loc, ':'));
        m->bus = (int)num(next_field(&loc, ':'));
        m->dev = (int)num(next_field(&loc, ':'));
        m->func = (int)num(next_field(&loc, ':'));
        m->manf_id = (unsigned short)num(next_field(&rest, ';'));
        m->model_code = (unsigned short)num(next_field(&rest, ';'));
        copy_name(m->manf_name, next_field(&rest, ';'));
        copy_name(m->model_name, next_field(&rest, ';'));
        copy_name(m->slot_path, next_field(&rest, ';'));
        m->slot = (short)strtol(next_field(&rest, ';'), NULL, 0);
        m->simulated = (unsigned short)num(next_field(&rest, ';'));
        while (rest != NULL) {
            char *b = next_field(&rest, ';');
            int n = (int)num(next_field(&b, ':'));
            if (n < 0 || n > 5) continue;
            m->bar_type[n] = (short)num(next_field(&b, ':'));
            m->bar_base[n] = num(next_field(&b, ':'));
            m->bar_size[n] = num(next_field(&b, ':'));
        }
        module_count++;
    }
    fclose(f);
}

/* IDs pack interface, bus, device and function into 16 bits each, highest first. */
int PxiGetDeviceIDs(int arrayElementCount, int64_t *deviceIdArray, int *deviceCount)
{
    int i, n;
    load_modules();
    n = module_count < arrayElementCount ? module_count : arrayElementCount;
    for (i = 0; i < n; i++) {
        module_t *m = &modules[i];
        deviceIdArray[i] = ((int64_t)(m->intf & 0xFFFF) << 48) | ((int64_t)(m->bus & 0xFFFF) << 32)
                         | ((int64_t)(m->dev & 0xFFFF) << 16) | (int64_t)(m->func & 0xFFFF);
    }
    *deviceCount = n;
    return ERR_NONE;
}

int agPcieOpen(int intfc, int bus, int device, int function, void **handle)
{
    int i;
    *handle = NULL;
    for (i = 0; i < module_count; i++) {
        module_t *m = &modules[i];
        if (m->intf == intfc && m->bus == bus && m->dev == device && m->func == function) {
            *handle = m;
            return ERR_NONE;
        }
    }
    return ERR_NOTFOUND;
}

int agPcieClose(void *handle)
{
    return handle ? ERR_NONE : ERR_BADID;
}

int agPcieGetSpaceInfo(void *handle, int bar, short *spaceType, uint64_t *spaceBase, uint64_t *spaceSize)
{
    module_t *m = handle;
    if (m == NULL) return ERR_BADID;
    if (bar < 0 || bar > 5) return ERR_PARAM;
    *spaceType = m->bar_type[bar];
    *spaceBase = m->bar_base[bar];
    *spaceSize = m->bar_size[bar];
    return ERR_NONE;
}

int agPcieGetDeviceAttribute(void *handle, int attributeID, void *value)
{
    module_t *m = handle;
    if (m == NULL) return ERR_BADID;
    switch ((unsigned)attributeID) {
    case ATTR_MANF_ID:       *(unsigned short *)value = m->manf_id; break;
    case ATTR_MODEL_CODE:    *(unsigned short *)value = m->model_code; break;
    case ATTR_PXI_SIMULATED: *(unsigned short *)value = m->simulated; break;
    case ATTR_SLOT:          *(short *)value = m->slot; break;
    case ATTR_MANF_NAME:     strcpy(value, m->manf_name); break;
    case ATTR_MODEL_NAME:    strcpy(value, m->model_name); break;
    case ATTR_PXI_SLOTPATH:  strcpy(value, m->slot_path); break;
    default: return ERR_PARAM;
    }
    return ERR_NONE;
}
